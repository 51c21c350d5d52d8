// Stand-in for the management instrumentation client's query, searcher and result objects.
using System;
using System.Collections;
using System.Xml;

namespace System.Management
{
    /// <summary>
    /// A query in the instrumentation query language: SELECT list FROM class [WHERE prop = value].
    /// </summary>
    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    /// <summary>
    /// Runs a query in a scope; the host evaluates it.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Connects the scope first when needed, then returns the objects that match.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }

            XmlElement reply = WmiTransport.Send(scope, "query", string.Empty, query.QueryString);
            ArrayList objects = new ArrayList();
            foreach (XmlNode node in reply.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null)
                {
                    objects.Add(new ManagementObject(element));
                }
            }
            return new ManagementObjectCollection(objects);
        }
    }

    /// <summary>
    /// The objects a query returned.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly ArrayList objects;

        internal ManagementObjectCollection(ArrayList objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    /// <summary>
    /// One instance of a class with the properties the query selected.
    /// </summary>
    public class ManagementObject
    {
        private readonly Hashtable properties = new Hashtable(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement property = node as XmlElement;
                if (property != null)
                {
                    properties[property.Name] = WmiTransport.ReadValue(property);
                }
            }
        }

        /// <summary>
        /// The value of a property, typed as the instrumentation types it; null when the object
        /// has no value for it.
        /// </summary>
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    /// <summary>
    /// A class whose static methods are called, such as the registry provider. Set Scope before
    /// calling.
    /// </summary>
    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementScope Scope { get; set; }

        /// <summary>
        /// Calls the method with the arguments in order; the out arguments are written back into
        /// args and the method's return value is returned.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (!Scope.IsConnected)
            {
                Scope.Connect();
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("args");
            doc.AppendChild(root);
            foreach (object arg in args)
            {
                root.AppendChild(WmiTransport.WriteValue(doc, "arg", arg));
            }

            XmlElement reply = WmiTransport.Send(Scope, "method", "&class=" + Uri.EscapeDataString(className) + "&name=" + Uri.EscapeDataString(methodName), root.OuterXml);
            object returnValue = null;
            foreach (XmlNode node in reply.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null)
                {
                    continue;
                }
                if (element.Name == "ReturnValue")
                {
                    returnValue = WmiTransport.ReadValue(element);
                }
                else
                {
                    args[int.Parse(element.GetAttribute("index"))] = WmiTransport.ReadValue(element);
                }
            }
            return returnValue;
        }
    }
}
