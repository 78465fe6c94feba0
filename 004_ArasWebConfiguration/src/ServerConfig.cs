#define CODE_ANALYSIS
namespace Aras.Web.Configuration
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Globalization;
  using System.IO;
  using System.Threading;
  using System.Web;
  using System.Web.Caching;
  using System.Web.Security;
  using System.Xml;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// This class provides interface to get a server
  /// configuration settings.</summary>
  public class ServerConfig
  {
    /// <summary>
    /// The reference to the basic configuration file.</summary>
    internal string BasicConfigFilePath;

    private static readonly ReaderWriterLock Readerlock = new ReaderWriterLock();

    /// <summary>
    /// Method to try retrieve the config object from the cache.
    /// If there is no cached instance new object is created.
    /// </summary>
    /// <param name="cachedInstanceKey">Key for retrieve a cached object.</param>
    /// <param name="createNewInstance">
    /// The method to create a new config instance in case
    /// if it was not found in the cache.</param>
    /// <returns>
    /// Server's config object.</returns>
    protected static ServerConfig GetServerConfig(string cachedInstanceKey, CreateNewInstanceRT createNewInstance)
    {
      // An empty array is passed so the delegate always receives a non-null parameter array.
      return GetServerConfig(cachedInstanceKey, createNewInstance, new object[0]);
    }

    /// <summary>
    /// Method to try retrieve the config object from the cache.</summary>
    /// <param name="cachedInstanceKey">Key for retrieve a cached object.</param>
    /// <param name="createNewInstance">
    /// The method to create a new config instance in case
    /// if it was not found in the cache.</param>
    /// <param name="parameters">
    /// Parameters for constructor.</param>
    /// <returns>
    /// Server's config object.</returns>
    protected static ServerConfig GetServerConfig(string cachedInstanceKey, CreateNewInstanceRT createNewInstance, params object[] parameters)
    {
      if (createNewInstance == null)
      {
        throw new ArgumentNullException("createNewInstance");
      }

      // The cache read and the create-and-add are separate lock sections, so two threads can both
      // miss and both build an instance. Cache.Add keeps the first stored item, and each thread
      // returns its own instance.
      ServerConfig currentServerConfig = null;

      //
      // Acquire view lock
      //
      Readerlock.AcquireReaderLock(Timeout.Infinite);
      try
      {
        //
        //  Retrieve a cached instance
        //
        currentServerConfig = (ServerConfig)HttpRuntime.Cache.Get(cachedInstanceKey);
      }
      finally
      {
        Readerlock.ReleaseReaderLock();
      }

      if (currentServerConfig == null)
      {
        //
        // Create the instance and cache it 
        //
        currentServerConfig = createNewInstance(parameters);
        // Parsing runs outside the writer lock, so a slow or failing parse does not block readers,
        // and an exception here leaves nothing cached.
        currentServerConfig.ParseXmlConfig();

        //
        // Acquire edit lock
        //
        Readerlock.AcquireWriterLock(Timeout.Infinite);
        try
        {
          //
          // Allow other threads to read the cached instance
          //
          HttpRuntime.Cache.Add(
            cachedInstanceKey,
            currentServerConfig,
            currentServerConfig.GetCacheDependency(),
            Cache.NoAbsoluteExpiration,
            Cache.NoSlidingExpiration,
            CacheItemPriority.Normal, null);

          // Entries whose keys start with trackObjectName_ are removed each time a fresh config is
          // cached, so nothing stays keyed to the replaced config.
          ClearCacheTrackObjects();
        }
        finally
        {
          Readerlock.ReleaseWriterLock();
        }
      }
      return currentServerConfig;
    }

    /// <summary>
    /// Method to remove all track objects from the Cache.</summary>
    protected static void ClearCacheTrackObjects()
    {
      System.Collections.IDictionaryEnumerator cacheEnumerator = HttpRuntime.Cache.GetEnumerator();
      // Removing the current entry while the cache enumerator is running is done here on purpose;
      // each removed key has already been read from the enumerator.
      while (cacheEnumerator.MoveNext())
      {
        string key = cacheEnumerator.Key.ToString();
        if (key.StartsWith("trackObjectName_", System.StringComparison.OrdinalIgnoreCase))
        {
          HttpRuntime.Cache.Remove(key);
        }
      }
    }

    internal static XmlDocument CreateXmlDocument()
    {
      return Aras.Net.WindowsAuthenticationHelper.CreateXmlDocument();
    }

    /// <summary>
    /// This method used by test automation facilities.</summary>
    /// <returns>
    /// The path to the basic configuration file.</returns>
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
    public string GetBasicConfigFilePath()
    {
      return BasicConfigFilePath;
    }

    /// <summary>
    /// All the paths to the config files, which user with Basic configuration
    /// file.</summary>
    protected Collection<string> ConfigFilePathList { get; private set; }

    /// <summary>
    /// Time of the creation of the instance.</summary>
    [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
    protected DateTime CreationTime { get; set; }

    /// <summary>
    /// Constructs the object and reads the
    /// basic configuration file.</summary>
    /// <param name="basicConfigFileName">
    /// The root xml file - basic configuraion file.</param>
    /// <param name="configFileName">
    /// Name of the configuration file.</param>
    protected ServerConfig(string basicConfigFileName, string configFileName)
      : this(configFileName)
    {
      this.BasicConfigFilePath = GetAbsoluteConfigFilePath(basicConfigFileName);
      XmlDocument basicConfig = CreateXmlDocument();
      basicConfig.Load(BasicConfigFilePath);

      //
      //  Check that configuration file is definied.
      //  Load and extend configuraion file from Path value from BasicConfiguration File
      //
      XmlNodeList configFilesList = basicConfig.SelectNodes("*/ConfigFilePath");
      // The base file may list ConfigFilePath either under its root element or as the root itself;
      // the second query is tried only when the first finds nothing.
      if ((configFilesList == null) || (configFilesList.Count == 0))
      {
        configFilesList = basicConfig.SelectNodes("ConfigFilePath");
      }

      foreach (XmlNode basicChildNode in configFilesList)
      {
        // Only a non-empty value attribute counts; entries without one are ignored.
        XmlNode node = basicChildNode.SelectSingleNode("@value[.!='']");
        if (node == null)
        {
          continue;
        }
        string path = GetAbsoluteConfigFilePath(node.InnerText);

        // Paths are compared case-sensitively after combining with the application base, so the
        // same file spelled differently is listed twice.
        if (node != null && !ConfigFilePathList.Contains(path))
        {
          ConfigFilePathList.Add(path);
        }
      }
    }

    /// <summary>
    /// Returns full configuration file path.
    /// The configuration file is located at application folder.
    /// </summary>
    /// <param name="configFileName">
    /// The relative config file path.</param>
    /// <returns>
    /// The absolute config file path.</returns>
    protected static string GetAbsoluteConfigFilePath(string configFileName)
    {
      // A rooted configFileName makes Path.Combine return it unchanged; a relative one is resolved
      // against the application base.
      return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, configFileName);
    }

    /// <summary>
    /// Constructs a config object using path to config file.</summary>
    /// <param name="configFileName">
    /// The path to the config file.</param>
    protected ServerConfig(string configFileName)
    {
      CreationTime = DateTime.Now;
      ConfigFilePathList = new Collection<string>();
      // The named config file is always first in the list, so it forms the base of the merge and
      // the listed files override it in order.
      ConfigFilePathList.Add(GetAbsoluteConfigFilePath(configFileName));
    }

    /// <summary>
    /// This dependencies could be used to remove item from the cache if files 
    /// were update or removed.</summary>
    /// <returns>
    /// A new object, which also contains CreationTime.</returns>
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
    protected virtual CacheDependency GetCacheDependency()
    {
      List<string> allConfigFilePathList = new List<string>();
      // The base file is a dependency too, so editing the list of files also drops the cached
      // config.
      allConfigFilePathList.Add(Path.GetFullPath(this.BasicConfigFilePath));
      foreach (string configEntry in ConfigFilePathList)
      {
        allConfigFilePathList.Add(Path.GetFullPath(configEntry));
      }
      // Passing CreationTime makes the dependency fire for a file already changed after this
      // instance was created, so an edit made while the config was being built is not missed.
      return new CacheDependency(allConfigFilePathList.ToArray(), CreationTime);
    }

    /// <summary>
    /// Method to create configuration document from the files, which are listed
    /// in the base configuration file.</summary>
    /// <remarks>
    /// It will create a document even if some configuration settings files are
    /// missing.</remarks>
    /// <returns>
    /// Configuration document for manual parsing.</returns>
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId="System.Xml.XmlNode")]
    protected XmlDocument GetXmlConfigInternal()
    {
      XmlDocument resultXmlConfig = CreateXmlDocument();

      // Only a subclass changing the list could empty it, because both constructors add at least
      // one path.
      if (ConfigFilePathList.Count == 0)
	    {
	  	  return resultXmlConfig;
	    }

      bool firstdocument = true;
      for (int i = 0; i < this.ConfigFilePathList.Count; i++)
      {
        if (File.Exists(ConfigFilePathList[i]))
		    {
          // The first file that exists becomes the base document, whole and unfiltered; missing
          // files are skipped without error, so a missing first file moves the base role to the
          // next one.
          if (firstdocument)
          {
            resultXmlConfig.Load(this.ConfigFilePathList[i]);
            firstdocument = false;
            continue;
          }
          XmlDocument previousConfig = CreateXmlDocument();
          previousConfig.Load(this.ConfigFilePathList[i]);
        
          // Only direct children of an Innovator root in later files take part; other root names
          // add nothing. Entries are matched by key for operating_parameter, by id for
          // DB-Connection and by element name for everything else.
          foreach (XmlNode originalChildNode in previousConfig.SelectNodes("Innovator/*"))
          {
            XmlNodeList nodes = null;
            if ("operating_parameter" == originalChildNode.Name)
            {
              string originalKey = (originalChildNode.Attributes["key"] != null) ? originalChildNode.Attributes["key"].Value : string.Empty;
            
              // An operating_parameter without a key cannot be matched, so it is skipped rather
              // than appended.
              if (string.IsNullOrEmpty(originalKey))
              {
                continue;
              }
                   
              // The key is put into the XPath text unquoted, so a key holding an apostrophe gives
              // an invalid expression and SelectNodes throws.
              nodes = resultXmlConfig.SelectNodes("Innovator/operating_parameter[@key='" + originalKey + "']");
            } 
            else if ("DB-Connection" == originalChildNode.Name)
            { 
              string id = (originalChildNode.Attributes["id"] != null) ? originalChildNode.Attributes["id"].Value : string.Empty;
            
              // A DB-Connection without an id is skipped for the same reason.
              if (string.IsNullOrEmpty(id))
              {
                continue;
              }

              nodes = resultXmlConfig.SelectNodes("Innovator/DB-Connection[@id='" + id + "']");
            }
            else
            {
              nodes = resultXmlConfig.SelectNodes("Innovator/" + originalChildNode.Name);
            }
          
            // An entry is replaced only when the merged document holds at most one match; with two
            // or more matches the later file's entry is dropped and every existing match stays.
            // With none it is appended.
            if (nodes == null || nodes.Count <= 1)
            {
              if (nodes != null && nodes.Count > 0)
              {
                XmlNode node = nodes.Item(0);
                node.ParentNode.RemoveChild(node);
              }                      
                    
              // ImportNode is needed because the node belongs to another document; appending it
              // directly would throw.
              XmlNode xmlNode = resultXmlConfig.ImportNode(originalChildNode, true);
              resultXmlConfig.DocumentElement.AppendChild(xmlNode.Clone());
            }
          }
		    }
      }
      return resultXmlConfig;
    }

    /// <summary>
    /// Loads all configuration files and constructs the document
    /// from it. Document would contain only existing configuration files.
    /// If some configuration files are missing they would be skiped and parsing
    /// would NOT be broken.
    /// <br />&#160;</summary>
    protected virtual void ParseXmlConfig()
    {
      XmlDocument xmlConfig = GetXmlConfigInternal();
      ParseXmlConfig(xmlConfig);
    }

    /// <summary>
    /// Parses the XML configuration document to properties (fields) of this instance.</summary>
    /// <param name="xmlConfig">
    /// Provides root node of XML configuration.</param>
    [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId="System.Xml.XmlNode")]
    protected virtual void ParseXmlConfig(XmlDocument xmlConfig)
    {
    }

    /// <summary>
    /// Time of the creation of the instance.</summary>
    /// <returns>
    /// Creation timestamp.</returns>
    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
    public String GetCreationTime()
    {
      // The invariant culture keeps the text the same whatever the server's locale.
      return CreationTime.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Creates a new config instance from the given constructor parameters.</summary>
    protected delegate ServerConfig CreateNewInstanceRT(params object[] parameters);
  }
}
