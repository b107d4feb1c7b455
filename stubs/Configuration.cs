// Stand-in for the maker's library BxServiceLib.Configuration: the BX service configuration store,
// kept in one XML file, BX/BxServiceConfiguration.xml under the common application data folder
// (or under the folder BX_COMMONAPPDATA names). Only the members the broker calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BxServiceLib.Config.Catalog;

namespace BxServiceLib.Config.Catalog
{
    public class ParameterEntry
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Value { get; set; }
        [XmlAttribute] public string Description { get; set; }
        [XmlAttribute] public BxServiceLib.Configuration.ConfValueTypes Type { get; set; }
    }
}

namespace BxServiceLib.Configuration
{
    public enum ConfValueTypes { String, Integer, Boolean }

    public class DatabaseEntry
    {
        [XmlAttribute] public string CompanyName { get; set; }
        [XmlAttribute] public string DatabaseName { get; set; }
        [XmlAttribute] public string Server { get; set; }
        [XmlAttribute] public int Port { get; set; }
        [XmlAttribute] public string Language { get; set; }
        [XmlAttribute] public string SQLVersion { get; set; }
        [XmlAttribute] public string SAPUsername { get; set; }
        [XmlAttribute] public string SQLUser { get; set; }

        /// <summary>The databases handed to a module's Initialize.</summary>
        public static DatabaseEntry[] FromList(List<DatabaseEntry> list)
        {
            return list.ToArray();
        }
    }

    public class ServiceEntry
    {
        [XmlAttribute] public string ID { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public string WindowsServiceName { get; set; }
        [XmlAttribute] public string LogFilename { get; set; }
        [XmlArrayItem("Parameter")] public List<ParameterEntry> Parameters { get; set; }
        [XmlArrayItem("Database")] public List<string> Databases { get; set; }

        public ServiceEntry()
        {
            Parameters = new List<ParameterEntry>();
            Databases = new List<string>();
        }

        public ServiceEntry(string id) : this()
        {
            ID = id;
        }

        public void DefineParameter(string name, string description, ConfValueTypes type, string defaultValue)
        {
            Parameters.Add(new ParameterEntry { Name = name, Description = description, Type = type, Value = defaultValue });
        }

        public string GetParameter(string name)
        {
            return Parameters.Find(p => p.Name == name)?.Value;
        }

        public int GetParameterInt(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetParameter(name), out value) ? value : defaultValue;
        }

        public bool GetParameterBool(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetParameter(name), out value) ? value : defaultValue;
        }
    }

    public class ServiceConfig
    {
        [XmlArrayItem("Parameter")] public List<ParameterEntry> GlobalParameters { get; set; } = new List<ParameterEntry>();
    }

    public class DatabaseConfig
    {
        [XmlArrayItem("Database")] public List<DatabaseEntry> Databases { get; set; } = new List<DatabaseEntry>();
    }

    [XmlRoot("BxServiceConfiguration")]
    public class BxServiceConfigurationManager
    {
        public ServiceConfig ServiceConfig { get; set; } = new ServiceConfig();
        public DatabaseConfig DatabaseConfig { get; set; } = new DatabaseConfig();
        [XmlArrayItem("Service")] public List<ServiceEntry> Services { get; set; } = new List<ServiceEntry>();

        public static string FilePath
        {
            get { return Path.Combine(BxServiceLib.Base.Util.GetCommonApplicationDataPath("BX", true), "BxServiceConfiguration.xml"); }
        }

        public static BxServiceConfigurationManager LoadInstance()
        {
            var result = new BxServiceConfigurationManager();
            result.Load();
            return result;
        }

        public void Load()
        {
            if (!File.Exists(FilePath))
                return;
            using (var stream = File.OpenRead(FilePath))
            {
                var loaded = (BxServiceConfigurationManager)new XmlSerializer(typeof(BxServiceConfigurationManager)).Deserialize(stream);
                ServiceConfig = loaded.ServiceConfig;
                DatabaseConfig = loaded.DatabaseConfig;
                Services = loaded.Services;
            }
        }

        public void Save()
        {
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(BxServiceConfigurationManager)).Serialize(stream, this);
        }

        public ServiceEntry GetConfigurationForService(string id)
        {
            return Services.Find(s => s.ID == id);
        }

        /// <summary>Adds the entry; for a stored one, adds the parameters it lacks and keeps the stored values.</summary>
        public void RegisterService(ServiceEntry entry)
        {
            ServiceEntry stored = GetConfigurationForService(entry.ID);
            if (stored == null)
                Services.Add(entry);
            else
                stored.Parameters.AddRange(entry.Parameters.Where(p => stored.Parameters.Find(x => x.Name == p.Name) == null));
            Save();
        }

        public List<DatabaseEntry> GetDatabasesForService(string id)
        {
            ServiceEntry entry = GetConfigurationForService(id);
            return DatabaseConfig.Databases.Where(d => entry != null && entry.Databases.Contains(d.DatabaseName)).ToList();
        }
    }
}
