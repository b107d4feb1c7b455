/*
 * Holds a module package's name, title and description, read from XML whose root element is
 * Module.
 */
using System;
using System.Xml.Serialization;

namespace BxServiceBroker
{
    [XmlRoot("Module")]
    public class ModulePackageInfo
    {
        public String ModuleName { get; set; }
        public String Title { get; set; }
        public String Description { get; set; }
    }
}
