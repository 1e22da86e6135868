// Stand-in for the native PVNetMedia library (the control point and local renderer are not here).
// Metadata parser: reads one DIDL-Lite item (title, artist, album, album art and the resources with
// their protocolInfo), as the native parser does for the metadata handed around.
using System;
using System.Collections.Generic;
using System.Xml;
using PVNetMedia;

/// <summary>Native metadata parser (offset 0: handle to its PVNetMedia.MetadataParser).</summary>
public struct PVMetadataParser
{
}

namespace PVNetMedia
{
    /// <summary>The fields of one DIDL-Lite item; missing fields are empty.</summary>
    public sealed class DidlItem
    {
        public const string DidlNs = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        public const string DcNs = "http://purl.org/dc/elements/1.1/";
        public const string UpnpNs = "urn:schemas-upnp-org:metadata-1-0/upnp/";

        public string Title = "";
        public string Artist = "";
        public string Album = "";
        public string ThumbnailURI = "";
        private readonly List<KeyValuePair<string, string>> m_resources = new List<KeyValuePair<string, string>>();

        public static DidlItem Parse(string metadata)
        {
            DidlItem item = new DidlItem();
            if (String.IsNullOrEmpty(metadata))
            {
                return item;
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(metadata);
            }
            catch (XmlException)
            {
                return item;
            }
            XmlElement element = null;
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement && (node.LocalName == "item" || node.LocalName == "container"))
                {
                    element = (XmlElement)node;
                    break;
                }
            }
            if (element == null)
            {
                return item;
            }
            foreach (XmlNode node in element.ChildNodes)
            {
                if (!(node is XmlElement))
                {
                    continue;
                }
                string text = node.InnerText.Trim();
                if (node.NamespaceURI == DcNs && node.LocalName == "title")
                {
                    item.Title = text;
                }
                else if (node.NamespaceURI == UpnpNs && node.LocalName == "artist")
                {
                    item.Artist = text;
                }
                else if (node.NamespaceURI == UpnpNs && node.LocalName == "album")
                {
                    item.Album = text;
                }
                else if (node.NamespaceURI == UpnpNs && node.LocalName == "albumArtURI")
                {
                    item.ThumbnailURI = text;
                }
                else if (node.NamespaceURI == DidlNs && node.LocalName == "res")
                {
                    item.m_resources.Add(new KeyValuePair<string, string>(text, ((XmlElement)node).GetAttribute("protocolInfo")));
                }
            }
            return item;
        }

        /// <summary>The MIME type (third protocolInfo field) of the resource with this URL, else of the first resource.</summary>
        public string GetMimeTypeForURL(string url)
        {
            string protocolInfo = null;
            foreach (KeyValuePair<string, string> res in m_resources)
            {
                if (res.Key == url)
                {
                    protocolInfo = res.Value;
                    break;
                }
            }
            if (protocolInfo == null && m_resources.Count > 0)
            {
                protocolInfo = m_resources[0].Value;
            }
            string[] fields = (protocolInfo ?? "").Split(':');
            return (fields.Length > 2 && fields[2] != "*") ? fields[2] : "";
        }
    }

    public sealed unsafe class MetadataParser : NativeObject
    {
        public readonly DidlItem Item;

        public MetadataParser(string metadata) : base(IntPtr.Size)
        {
            Item = DidlItem.Parse(metadata);
        }
    }
}

namespace PVNMCUtilManagedLibrary
{
    public static unsafe partial class NativeMethods
    {
        public static PVMetadataParser* CreatePVMetadataParser(sbyte* metadata)
        {
            return (PVMetadataParser*)new MetadataParser(Core.FromUtf8(metadata)).Ptr;
        }

        public static void DestroyPVMetadataParser(PVMetadataParser* pParser)
        {
            NativeObject.Release(pParser);
        }

        public static sbyte* GetPVMetadataParserCurrentTitle(PVMetadataParser* pParser)
        {
            MetadataParser parser = NativeObject.Get<MetadataParser>(pParser);
            return parser.Utf8("title", parser.Item.Title);
        }

        public static sbyte* GetPVMetadataParserCurrentArtist(PVMetadataParser* pParser)
        {
            MetadataParser parser = NativeObject.Get<MetadataParser>(pParser);
            return parser.Utf8("artist", parser.Item.Artist);
        }

        public static sbyte* GetPVMetadataParserCurrentAlbum(PVMetadataParser* pParser)
        {
            MetadataParser parser = NativeObject.Get<MetadataParser>(pParser);
            return parser.Utf8("album", parser.Item.Album);
        }

        public static sbyte* GetPVMetadataParserCurrentThumbnailURI(PVMetadataParser* pParser)
        {
            MetadataParser parser = NativeObject.Get<MetadataParser>(pParser);
            return parser.Utf8("thumbnail", parser.Item.ThumbnailURI);
        }

        public static int GetPVMetadataParserCurrentOrientation(PVMetadataParser* pParser)
        {
            return 0;
        }

        public static sbyte* GetPVMetadataParserMimeTypeForURL(PVMetadataParser* pParser, sbyte* url)
        {
            MetadataParser parser = NativeObject.Get<MetadataParser>(pParser);
            return parser.Utf8("mime", parser.Item.GetMimeTypeForURL(Core.FromUtf8(url)));
        }
    }
}
