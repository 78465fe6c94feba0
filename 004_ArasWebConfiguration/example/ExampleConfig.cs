/*
 * Builds a server config object through ServerConfig from BasicConfig.xml and
 * InnovatorServerConfig.xml, and turns each child of the merged document into one text line kept
 * in Merged. Main prints that text, then prints whether a second Get gives the same instance, and
 * whether Get gives a different one after Local.xml is rewritten.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Aras.Web.Configuration;

namespace ServerConfigExample
{
    /// <summary>
    /// A server's config class: merges InnovatorServerConfig.xml with the files that BasicConfig.xml lists.
    /// </summary>
    public class ExampleConfig : ServerConfig
    {
        public string Merged { get; private set; }

        private ExampleConfig() : base("BasicConfig.xml", "InnovatorServerConfig.xml")
        {
        }

        public static ExampleConfig Get()
        {
            // GetServerConfig gets a key and a factory whose parameters go unused. The result is
            // cast, so the factory must return an ExampleConfig for this key.
            return (ExampleConfig)GetServerConfig("ExampleConfig", parameters => new ExampleConfig());
        }

        protected override void ParseXmlConfig(XmlDocument xmlConfig)
        {
            var text = new StringWriter();
            foreach (XmlElement entry in xmlConfig.DocumentElement.ChildNodes)
            {
                // For example, <operating_parameter key="a" value="b"/> gives the line
                // "operating_parameter a = b". Children with any other name are written with their
                // full XML.
                if (entry.Name == "operating_parameter")
                    text.WriteLine("operating_parameter {0} = {1}", entry.GetAttribute("key"), entry.GetAttribute("value"));
                else if (entry.Name == "DB-Connection")
                    text.WriteLine("DB-Connection {0}: {1}", entry.GetAttribute("id"), entry.OuterXml);
                else
                    text.WriteLine("{0}: {1}", entry.Name, entry.OuterXml);
            }
            Merged = text.ToString();
        }

        static void Main()
        {
            ExampleConfig first = Get();
            Console.Write(first.Merged);
            Console.WriteLine("second GetServerConfig returns the cached instance: {0}", ReferenceEquals(first, Get()));
            string listed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Local.xml");
            Thread.Sleep(1000);
            // Local.xml is rewritten with its own text, so only its last-write time changes. The
            // pauses on either side separate that write from the first load and from the final
            // Get.
            File.WriteAllText(listed, File.ReadAllText(listed));
            Thread.Sleep(2000);
            Console.WriteLine("after Local.xml changed, a new instance is built: {0}", !ReferenceEquals(first, Get()));
        }
    }
}
