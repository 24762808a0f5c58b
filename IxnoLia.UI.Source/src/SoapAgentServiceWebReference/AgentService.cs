using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace IxnoLia.UI.Source.SoapAgentServiceWebReference
{
    /// <summary>
    /// SOAP 1.1 over HTTP proxy of the agent service. Each call POSTs one envelope whose body holds an
    /// element named after the operation, with one child element per parameter; the answer's body
    /// holds {operation}Response with the result in {operation}Result, or a soap:Fault.
    /// </summary>
    public class AgentService
    {
        public AgentService(string url)
        {
            Url = url;
            Timeout = 100000;
        }

        public string Url { get; set; }

        public int Timeout { get; set; }

        /// <summary>
        /// Calls an operation. The arguments alternate parameter name and value.
        /// </summary>
        public T Invoke<T>(string operation, params object[] namesAndValues)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + SoapMessage.Namespace + operation + "\"");
            request.Timeout = Timeout;
            using (Stream body = request.GetRequestStream())
            {
                SoapMessage.Write(body, operation, namesAndValues);
            }

            XElement answer;
            try
            {
                using (var response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    answer = SoapMessage.ReadBody(stream);
                }
            }
            catch (WebException e) when (e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.InternalServerError)
            {
                using (Stream stream = e.Response.GetResponseStream())
                {
                    answer = SoapMessage.ReadBody(stream);
                }
            }
            if (answer.Name.LocalName == "Fault")
            {
                throw new SoapFaultException((string)answer.Element("faultstring"));
            }
            return (T)SoapMessage.ReadPart(answer, operation + "Result", typeof(T));
        }
    }

    /// <summary>
    /// A soap:Fault answered by the service.
    /// </summary>
    public class SoapFaultException : Exception
    {
        public SoapFaultException(string message) : base(message) { }
    }

    /// <summary>
    /// Writes and reads the envelopes of the agent service protocol; each part is XML-serialized
    /// under its own name. Shared by the proxy and by the service.
    /// </summary>
    public static class SoapMessage
    {
        public const string Namespace = "urn:IxnoLia:AgentService:";
        public const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private static readonly ConcurrentDictionary<Tuple<Type, string>, XmlSerializer> Serializers =
            new ConcurrentDictionary<Tuple<Type, string>, XmlSerializer>();

        private static XmlSerializer SerializerFor(Type type, string name)
        {
            return Serializers.GetOrAdd(Tuple.Create(type, name),
                key => new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2) { Namespace = Namespace }));
        }

        /// <summary>
        /// Writes an envelope whose body holds the element, with the parts (name, value, name, value...) inside.
        /// </summary>
        public static void Write(Stream stream, string element, params object[] namesAndValues)
        {
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { CloseOutput = false }))
            {
                writer.WriteStartElement("soap", "Envelope", EnvelopeNamespace);
                writer.WriteStartElement("Body", EnvelopeNamespace);
                writer.WriteStartElement(element, Namespace);
                for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
                {
                    object value = namesAndValues[i + 1];
                    if (value != null)
                    {
                        SerializerFor(value.GetType(), (string)namesAndValues[i]).Serialize(writer, value);
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes a fault envelope.
        /// </summary>
        public static void WriteFault(Stream stream, string message)
        {
            new XDocument(new XElement(XName.Get("Envelope", EnvelopeNamespace),
                new XAttribute(XNamespace.Xmlns + "soap", EnvelopeNamespace),
                new XElement(XName.Get("Body", EnvelopeNamespace),
                    new XElement(XName.Get("Fault", EnvelopeNamespace),
                        new XElement("faultcode", "soap:Server"),
                        new XElement("faultstring", message))))).Save(stream);
        }

        /// <summary>
        /// Reads an envelope and returns the element its body holds.
        /// </summary>
        public static XElement ReadBody(Stream stream)
        {
            return XDocument.Load(stream).Root.Element(XName.Get("Body", EnvelopeNamespace)).Elements().First();
        }

        /// <summary>
        /// Reads the part of that name, or the type's default value when it is absent.
        /// </summary>
        public static object ReadPart(XElement element, string name, Type type)
        {
            XElement part = element.Element(XName.Get(name, Namespace));
            if (part == null)
            {
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
            using (XmlReader reader = part.CreateReader())
            {
                return SerializerFor(type, name).Deserialize(reader);
            }
        }
    }
}
