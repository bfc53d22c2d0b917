using System.Xml;
using APSCommon.Utils;

namespace StateSignalMapping
{
    /// <summary>
    /// Reads a platform mapping file: one State element per state, with the state enum's Type
    /// name, its Value, and the Pattern and Mask as strings of 0 and 1 (first character = bit 0).
    /// </summary>
    public static class XmlTableLoader
    {
        public static PlatformSignalMapping LoadMappingTable(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            var mapping = new PlatformSignalMapping();
            foreach (XmlElement state in document.DocumentElement.SelectNodes("State"))
            {
                mapping.Add(GetAttribute(state, "Type"), GetAttribute(state, "Value"),
                            BitArrayTools.FromString(GetAttribute(state, "Pattern")),
                            BitArrayTools.FromString(GetAttribute(state, "Mask")));
            }
            return mapping;
        }

        private static string GetAttribute(XmlElement state, string name)
        {
            if (!state.HasAttribute(name))
            {
                throw new XmlException("A State entry has no " + name + " attribute.");
            }
            return state.GetAttribute(name);
        }
    }
}
