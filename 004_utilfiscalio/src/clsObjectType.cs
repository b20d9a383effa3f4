/*
 * Pairs a name and a text value with an object of any type.
 */
namespace util.fiscal.io
{
    using System;

    public class clsObjectType
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public object Object { get; set; }
    }
}
