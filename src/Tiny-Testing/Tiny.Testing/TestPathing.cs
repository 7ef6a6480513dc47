/*
 * Builds absolute asset paths resolved against the current directory, from a type name or plain
 * name, defaulting to the xml extension; Foo becomes the current directory plus Foo.xml.
 */
using System;
using System.IO;

namespace Testing.Core
{
    public static class TestPathing
    {
        public static String ResolveAssetPath(Type type)
        {
            return ResolveAssetPath(type.Name);
        }

        public static string ResolveAssetPath(string name)
        {
            return ResolveAssetPath(name, @"xml");
        }

        public static String ResolveAssetPath(String name, String extension)
        {
            return Path.GetFullPath(String.Format(@"{0}.{1}", name, extension));
        }
    }
}
