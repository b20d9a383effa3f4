/*
 * Checks the bool-returning WaitAsync extension: true for a finished task, false for a task that
 * never completes within 50 ms.
 */
using System;
using System.Threading.Tasks;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class TaskExtensionsTest
    {
        [Fact]
        public async Task WaitAsync_IsTrueOnlyWhenTheTaskEndsBeforeTheTimeout()
        {
            Assert.True(await Task.FromResult(1).WaitAsync(TimeSpan.FromSeconds(5)));
            var varNever = new TaskCompletionSource<int>().Task;
            Assert.False(await varNever.WaitAsync(TimeSpan.FromMilliseconds(50)));
        }
    }
}
