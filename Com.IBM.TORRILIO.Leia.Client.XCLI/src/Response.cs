/*
 * Builds a reply object only when the server reported successful delivery and a command status of
 * "0". Otherwise the constructor throws, so callers never hold a failed Response.
 */
using System;
using System.Management;
using System.Xml;
using System.Xml.Serialization;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
    public class Response : BaseResponse
    {
        private const string COMMAND_PATH = "//administrator/command";
        private const string RETURN_PATH = "//administrator/command/return";

        /// <summary>
        /// The element is looked up again on each read. When no return element exists, the read
        /// also stores the empty_table_message value, or null, in emptyResultMessage.
        /// </summary>
        public XmlElement ResultXMLElement
        {
            get
            {
                XmlElement resultElement = (XmlElement)xmlResponse.SelectSingleNode(RETURN_PATH);
                if (resultElement == null)
                {
                    emptyResultMessage = xmlResponse.SelectSingleNode(COMMAND_PATH + "//empty_table_message/@value")?.Value;
                }
                return resultElement;
            }
        }

        public Response(string rawXmlResponse) : base(rawXmlResponse)
        {
            VerifyDelivery();
        }

        private void VerifyDelivery()
        {
            try
            {
                // If any of these nodes is missing, .Value throws NullReferenceException, and the
                // catch turns that into XCLITransportException carrying the raw XML.
                aServerStatus = xmlResponse.SelectSingleNode("//aserver/@status").Value;
            
                commandStatus = xmlResponse.SelectSingleNode("//administrator/command/status/@value").Value;
                
                commandStatusStr = xmlResponse.SelectSingleNode("//administrator/command/status_str/@value").Value;
               
                commandCode = xmlResponse.SelectSingleNode("//administrator/command/code/@value").Value;
                if (aServerStatus != "DELIVERY_SUCCESSFUL")
                {
                    throw new XCLITransportException("Delivery failed!");
                }
                // The status is compared as text, so only exactly "0" passes. For example, a
                // status of "3" raises an execution error carrying the code and status_str values.
                if (commandStatus != "0")
                {
                    throw new XCLICommandExecutionException(CommandCode, CommandStatusStr);
                }
            }
            catch (NullReferenceException)
            {
                throw new XCLITransportException("Invalid response received" + "\n" + "RAW_Response:" + RawXML);
            }
        }
    }
}
