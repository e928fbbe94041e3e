/*
 * Returns the section's raw XML text, which the module casts to string and parses.
 */
using System.Configuration;
using System.Web;
using System.Xml;

namespace WebsiteHandler
{
    public class OneImageConfigHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            return section.OuterXml;
        }
    }
}
