/*
 * Holds an XCLI reply that is parsed into an XmlDocument at construction. Its status fields stay
 * null until a subclass fills them from that document. RawXML and ToString return the document
 * re-serialized, not the exact input string.
 */
using System.Management;
using System.Xml;
using System.Xml.Serialization;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
    public abstract class BaseResponse
    {
        /// <summary>
        /// Derived classes set these fields while parsing. The getters below only return them.
        /// </summary>
        protected internal string aServerStatus;
        protected internal string commandStatus;
        protected internal string commandStatusStr;
        protected internal string commandCode;
        protected internal string emptyResultMessage;
        protected readonly XmlDocument xmlResponse;

        public string AServerStatus
        {
            get
            {
                return aServerStatus;
            }
        }

        public string CommandStatus
        {
            get
            {
                return commandStatus;
            }
        }

        public string CommandStatusStr
        {
            get
            {
                return commandStatusStr;
            }
        }

        public string CommandCode
        {
            get
            {
                return commandCode;
            }
        }

        public string RawXML
        {
            get
            {
                return xmlResponse.InnerXml;
            }
        }

        /// <summary>
        /// LoadXml throws XmlException on malformed or empty text, so no response object is ever
        /// built from an unparseable reply.
        /// </summary>
        public BaseResponse(string rawXmlResponse)
        {
            xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(rawXmlResponse);
        }

        
        public override string ToString()
        {
            return RawXML;
        }


    }
}
