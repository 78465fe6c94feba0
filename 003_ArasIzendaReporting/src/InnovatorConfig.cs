using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Xml;

namespace Aras.Izenda.Reporting
{
    /// <summary>
    /// Server settings built from two files. The basic XML file can redirect ConfigFilePath, and
    /// that target is opened as a web.config-style file for its connection strings and app
    /// settings.
    /// </summary>
    public class InnovatorConfig
    {
        /// <summary>
        /// Only guards the cache read and the cache add. Two requests can still each build an
        /// instance, and Cache.Add keeps whichever was stored first.
        /// </summary>
        private static readonly ReaderWriterLock Readerlock = new ReaderWriterLock();
        protected delegate InnovatorConfig CreateNewInstanceRT(params object[] parameters);

        #region properties

        internal string BasicConfigFilePath;

        private Configuration ExtConfiguration;

		/// <returns>BasicConfigFilePath. </returns>
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
	    public string GetBasicConfigFilePath()
	    {
		    return this.BasicConfigFilePath;
	    }

		/// <summary>
		/// Path to the configuration file.
		/// </summary>
		/// <value></value>
		protected string ConfigFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Creation time.
        /// </summary>
        /// <value></value>
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods")]
        protected DateTime CreationTime
        {
            get;
            set;
        }

        #endregion properties

        #region protected methods

        internal static XmlDocument CreateXmlDocument()
        {
            return Net.WindowsAuthenticationHelper.CreateXmlDocument();
        }

        /// <summary>
        /// Get absolute path to the config file.
        /// </summary>
        /// <param name="configFileName">Configuration file name.</param>
        protected static string GetAbsoluteConfigFilePath(string configFileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, configFileName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InnovatorConfig"/> class.
        /// </summary>
        protected InnovatorConfig() : this("SelfServiceReport.xml", "SelfServiceReportConfig.xml")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InnovatorConfig"/> class.
        /// </summary>
        /// <param name="basicConfigFileName">Name of the basic config file.</param>
        /// <param name="configFileName">Name of the config file.</param>
        protected InnovatorConfig(string basicConfigFileName, string configFileName)
        {
            this.CreationTime = DateTime.Now;

            this.ConfigFilePath = GetAbsoluteConfigFilePath(configFileName);
            this.BasicConfigFilePath = GetAbsoluteConfigFilePath(basicConfigFileName);

            XmlDocument xmlDocument = CreateXmlDocument();
            xmlDocument.Load(this.BasicConfigFilePath);
            // Only a non-empty value attribute overrides the default path. The override is used
            // exactly as written, not resolved against the application base.
            XmlNode setting = xmlDocument.SelectSingleNode("/ConfigFilePath/@value[.!='']");
            if (setting != null)
            {
                this.ConfigFilePath = setting.InnerText;
            }

            // Must run after ConfigFilePath is final, because it opens whichever file that path
            // names.
            this.ExtConfiguration = GetExtConfig();
        }
        #endregion protected methods

        #region public methods

        private static InnovatorConfig CreateNewInstance(object[] @params)
        {
            return new InnovatorConfig();
        }

        /// <summary>
        /// Get an instance of the <see cref="InnovatorConfig"/> class from the Cache.
        /// If the instance is absent new one will be created.
        /// </summary>
        public static InnovatorConfig GetServerConfig()
        {
            return GetServerConfig("CachedServerConfig", CreateNewInstance);
        }

        /// <summary>
        /// Get an instance of the <see cref="InnovatorConfig"/> class from the Cache.
        /// If the instance is absent new one will be created.
        /// </summary>
        /// <param name="cachedInstanceKey">Cached instance key.</param>
        /// <param name="createNewInstance">Create new instance.</param>
        protected static InnovatorConfig GetServerConfig(string cachedInstanceKey,
                                                         CreateNewInstanceRT createNewInstance)
        {
            return GetServerConfig(cachedInstanceKey, createNewInstance, new object[0]);
        }

        /// <summary>
        /// Get an instance of the <see cref="InnovatorConfig"/> class from the Cache.
        /// If the instance is absent new one will be created.
        /// </summary>
        /// <param name="cachedInstanceKey">Cached instance key.</param>
        /// <param name="createNewInstance">Create new instance.</param>
        /// <param name="parameters">Parameters to create new instance.</param>
        protected static InnovatorConfig GetServerConfig(string cachedInstanceKey,
            CreateNewInstanceRT createNewInstance, object[] parameters)
        {
            if (createNewInstance == null)
            {
                throw new ArgumentNullException("createNewInstance");
            }
            InnovatorConfig serverConfig = null;

            Readerlock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                serverConfig = (InnovatorConfig)HttpRuntime.Cache.Get(cachedInstanceKey);
            }
            finally
            {
                Readerlock.ReleaseReaderLock();
            }
            if (serverConfig == null)
            {
                // Built outside the lock, so a slow file read does not block readers. The returned
                // instance may not be the one that ends up cached if another request adds first.
                serverConfig = createNewInstance(parameters);
                Readerlock.AcquireWriterLock(Timeout.Infinite);
                try
                {
                    // Cache.Add does nothing if the key already exists. The entry is dropped when
                    // either config file changes after CreationTime.
                    HttpRuntime.Cache.Add(cachedInstanceKey, serverConfig, serverConfig.GetCacheDependency(), Cache.NoAbsoluteExpiration,
                        Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
                }
                finally
                {
                    Readerlock.ReleaseWriterLock();
                }
            }
            return serverConfig;
        }

		/// <returns>CacheDependency. </returns>
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected virtual CacheDependency GetCacheDependency()
        {
            return new CacheDependency(new[]
                {
                    Path.GetFullPath(BasicConfigFilePath), Path.GetFullPath(ConfigFilePath), 
                }, this.CreationTime);
        }

        /// <summary>
        /// Get configuration file from the extended path.
        /// </summary>
        /// <returns>Configuration.</returns>
        private Configuration GetExtConfig()
        {
            FileInfo extConfigPathInfo = new FileInfo(this.ConfigFilePath);

            // Maps the site root onto the external file's directory, so that file is read as if it
            // were the root web.config.
            VirtualDirectoryMapping mapping = new VirtualDirectoryMapping(extConfigPathInfo.DirectoryName, true, extConfigPathInfo.Name);

            return WebConfigurationManager.OpenMappedWebConfiguration(new WebConfigurationFileMap()
            {
                VirtualDirectories = { { "/", mapping } }
            },
            "/",
            HostingEnvironment.SiteName);
        }

        internal virtual string GetInnovatorDbConnectionString(string databaseName)
        {
            ConnectionStringSettings connectionString = this.ExtConfiguration.ConnectionStrings.ConnectionStrings[databaseName];
            // With no HttpContext, a missing name falls through to the return below and gives
            // null. With a context, the request is ended with a 500 response.
            if (connectionString == null && HttpContext.Current != null)
            {
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.StatusCode = 500;
                HttpContext.Current.Response.StatusDescription = String.Format(CultureInfo.InvariantCulture, "Connection string \"{0}\" not found", databaseName);
                HttpContext.Current.Response.End();
            }
            return connectionString == null ? null : connectionString.ConnectionString;
        }

        internal virtual string GetAppSetting(string name)
        {
            if (this.ExtConfiguration != null)
            {
                KeyValueConfigurationElement settingsElement = this.ExtConfiguration.AppSettings.Settings[name];
                if (settingsElement != null)
                {
                    return settingsElement.Value;
                }
            }
            return null;
        }

        internal string GetInnovatorServerUrl()
        {
            // Relative or templated server URLs are resolved against the current request's server
            // variables, so this needs an active HttpContext.
            return Utility.TransformUrl(GetAppSetting("inn_server_url"), System.Web.HttpContext.Current.Request.ServerVariables);
        }

        internal static bool GetInDebug()
        {
            // Any non-blank value in the host's own appSettings turns debug on, including "false".
            return !String.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["AdHocReportingDebug"]); 
        }
        #endregion public methods
    }
}
