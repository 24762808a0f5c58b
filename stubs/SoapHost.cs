// Part of the stand-in servers (stubs/): serves an object's public methods as SOAP operations over
// HTTP on this machine, with the envelopes of IxnoLia.UI.Source's SoapMessage. Linked into each
// stand-in that speaks SOAP.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using IxnoLia.UI.Source.SoapAgentServiceWebReference;

namespace StandIns
{
    public static class SoapHost
    {
        /// <summary>
        /// Answers requests at the address until the process ends: a POST calls the operation its
        /// envelope names; any other request goes to onGet, when given.
        /// </summary>
        public static void Serve(object service, string url, Action<HttpListenerContext> onGet = null)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Console.WriteLine(service.GetType().Name + " stand-in at " + url);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                if (context.Request.HttpMethod != "POST" && onGet != null)
                {
                    Task.Run(() => { onGet(context); context.Response.Close(); });
                }
                else
                {
                    Task.Run(() => Answer(service, context));
                }
            }
        }

        /// <summary>
        /// Calls the operation the envelope names, with its parts as the method's arguments.
        /// </summary>
        private static void Answer(object service, HttpListenerContext context)
        {
            context.Response.ContentType = "text/xml; charset=utf-8";
            try
            {
                XElement body = SoapMessage.ReadBody(context.Request.InputStream);
                string operation = body.Name.LocalName;
                MethodInfo method = service.GetType().GetMethod(operation, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    ?? throw new InvalidOperationException("Unknown operation " + operation);
                object[] arguments = method.GetParameters().Select(p => SoapMessage.ReadPart(body, p.Name, p.ParameterType)).ToArray();
                object result = method.Invoke(service, arguments);
                using var buffer = new MemoryStream();
                SoapMessage.Write(buffer, operation + "Response", operation + "Result", result);
                context.Response.OutputStream.Write(buffer.ToArray());
            }
            catch (Exception e)
            {
                Exception cause = e is TargetInvocationException ? e.InnerException : e;
                Console.WriteLine("Fault: " + cause);
                context.Response.StatusCode = 500;
                SoapMessage.WriteFault(context.Response.OutputStream, cause.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
