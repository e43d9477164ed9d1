// Stand-in for the host server's FreeSWITCH XML configuration classes: not the host's code.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Configuration;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    /// <summary>
    /// Serialises an object with XmlSerializer into one unindented XML string with no declaration
    /// and no namespace attributes. It also declares public-field classes whose XmlAttribute,
    /// XmlElement and XmlArrayItem markings map them onto queue-container elements and onto
    /// dialplan context, extension and condition elements.
    /// </summary>
    public static class FsXmlLibHelper
    {
        /// <summary>
        /// Serialises to one line of XML without declaration and namespaces; a null header gets
        /// the XML declaration.
        /// </summary>
        public static string ObjectToXmlString(object a_obj, ref string a_header)
        {
            a_header ??= "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            StringBuilder text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(new StringWriter(text), new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false }))
            {
                new XmlSerializer(a_obj.GetType()).Serialize(writer, a_obj, namespaces);
            }
            return text.ToString();
        }
    }

    /// <summary>&lt;container name&gt;&lt;queues&gt;&lt;queue .../&gt;&lt;/queues&gt;&lt;/container&gt;</summary>
    public class container
    {
        [XmlAttribute]
        public string name;
        [XmlArrayItem("queue")]
        public containerQueue[] queues;
    }

    /// <summary>&lt;queue name="q@c"&gt;&lt;param name value/&gt;...&lt;/queue&gt;</summary>
    public class containerQueue
    {
        [XmlAttribute]
        public string name;
        [XmlElement("param")]
        public containerQueueParam[] param;
    }
}

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Configuration
{
    public class containerQueueParam
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string value;
    }

    /// <summary>&lt;dialplan&gt;&lt;context name&gt;&lt;extension name&gt;&lt;condition ...&gt;</summary>
    public class dialplan
    {
        [XmlElement("context")]
        public dialplanContext[] Items;
    }

    public class dialplanContext
    {
        [XmlAttribute]
        public string name;
        [XmlElement("extension")]
        public dialplanContextExtension[] Items;
    }

    public class dialplanContextExtension
    {
        [XmlAttribute]
        public string name;
        [XmlElement("condition")]
        public dialplanContextExtensionCondition[] condition;
    }

    public class dialplanContextExtensionCondition
    {
        [XmlAttribute]
        public string field;
        [XmlAttribute]
        public string expression;
        [XmlAttribute("break")]
        public string @break;
        /// <summary>The "regex" attribute (all / any / xor).</summary>
        [XmlAttribute("regex")]
        public string regex1;
        [XmlElement("regex")]
        public dialplanContextExtensionConditionRegex[] regex;
        [XmlElement("action")]
        public dialplanContextExtensionConditionAction[] action;
        [XmlElement("anti-action")]
        public dialplanContextExtensionConditionAntiaction[] antiaction;
    }

    public class dialplanContextExtensionConditionAction
    {
        [XmlAttribute]
        public string application;
        [XmlAttribute]
        public string data;
        [XmlAttribute]
        public string inline;
    }

    public class dialplanContextExtensionConditionAntiaction
    {
        [XmlAttribute]
        public string application;
        [XmlAttribute]
        public string data;
    }

    public class dialplanContextExtensionConditionRegex
    {
        [XmlAttribute]
        public string field;
        [XmlAttribute]
        public string expression;
    }
}
