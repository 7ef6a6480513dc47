/*
 * Immutable pair of a Type and a name, set once through the constructor and read back through
 * get-only properties.
 */
using System;

namespace Testing.Core
{
    public class InitializerData
    {
        private readonly Type type;
        private readonly string name;

        public InitializerData(Type type, string name)
        {
            this.type = type;
            this.name = name;
        }

        public Type Type
        {
            get { return type; }
        }

        public string Name
        {
            get { return name; }
        }
    }
}
