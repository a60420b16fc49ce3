using System.IO;

namespace Mariee
{
    internal static class Resource
    {
        /// The bytes of a resource embedded in the plug-in's assembly.
        internal static byte[] Embedded(string name)
        {
            using (Stream s = typeof(Resource).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException("No embedded resource " + name);
                var m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
