// STAND-IN for AgentService.exe, the agent's Windows service, which no registry serves: a SOAP
// server on this machine that answers the operations the client sends from the state it keeps in
// its data folder (the event log UserLogs.xml...). Its process is named AgentService.
//   AgentService [--data folder] [--url http://127.0.0.1:port/AgentService/]
// The defaults are the client's own settings (ApplicationDataPath, AgentServiceUrl).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SoapAgentServiceWebReference;

namespace AgentServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = ApplicationInfo.ApplicationDataPath;
            string url = IxnoLia.UI.Source.Properties.Settings.Default.AgentServiceUrl;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--url") url = args[i + 1];
            }
            Directory.CreateDirectory(data);
            var service = new AgentServiceHost(data);
            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Console.WriteLine("AgentService stand-in at " + url + ", data in " + data);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Answer(service, context));
            }
        }

        /// <summary>
        /// Calls the operation the envelope names, with its parts as the method's arguments.
        /// </summary>
        private static void Answer(AgentServiceHost service, HttpListenerContext context)
        {
            context.Response.ContentType = "text/xml; charset=utf-8";
            try
            {
                XElement body = SoapMessage.ReadBody(context.Request.InputStream);
                string operation = body.Name.LocalName;
                MethodInfo method = typeof(AgentServiceHost).GetMethod(operation, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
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
