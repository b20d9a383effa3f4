namespace srv.fiscal.io.host
{
    /// <summary>
    /// Starts the service; filled by the start issue.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
