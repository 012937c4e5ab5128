/*
 * Holds the service connection settings as a lazily created singleton. Built-in defaults are
 * replaced by string values read from HKEY_CURRENT_USER\Software\<company>\<product>, and every
 * access goes through one lock. ServiceAddress can be changed and written back with Save; the
 * other two values are read-only.
 */
using System;
using Microsoft.Win32;

namespace DNN3DSelect
{
    internal sealed class Settings
    {
        private static Settings instance = null;
        private static readonly object access = new object();

        private string rootCaCertThumbprint = "A6E47ED0A8F5A384C8276F96CE65302EE2AEBAE7";
        private string serviceAddress = "data.service.example:8441";

        private string superuserPassword = "<SUPERUSER_PASSWORD>";

        private Settings()
        {
            // Registry.GetValue needs the full key name including the hive, while Save opens the
            // same key relative to Registry.CurrentUser.
            string keyName = "HKEY_CURRENT_USER\\Software";
            keyName = keyName + "\\" + ProductInfo.Instance.CompanyName;
            keyName = keyName + "\\" + ProductInfo.Instance.ProductName;

            // A failure stops reading at that point: values read before it keep their registry
            // value and the rest keep their defaults. A non-string registry value fails the cast
            // in GetKeyValue and lands here.
            try
            {
                rootCaCertThumbprint = GetKeyValue(keyName, "RootCACertThumbprint", rootCaCertThumbprint);
                serviceAddress = GetKeyValue(keyName, "ServiceAddress", serviceAddress);
                superuserPassword = GetKeyValue(keyName, "SuperuserPassword", superuserPassword);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only ServiceAddress is written. The key is created if it is missing and closed in
        /// finally, and errors are rethrown with their message wrapped.
        /// </summary>
        public void Save()
        {
            lock (access)
            {
                RegistryKey dnnKey = Registry.CurrentUser.
                    CreateSubKey("Software\\" + ProductInfo.Instance.CompanyName + "\\" + ProductInfo.Instance.ProductName);
                try
                {
                    dnnKey.SetValue("ServiceAddress", serviceAddress);
                }
                catch (Exception e)
                {
                    throw new Exception("Couldn't save settings, reason: " + e.Message);
                }
                finally
                {
                    dnnKey.Close();
                }
            }
        }

        /// <summary>
        /// Registry.GetValue returns null when the key itself does not exist and defaultValue when
        /// only the value is missing; both cases end with defaultValue.
        /// </summary>
        private string GetKeyValue(string keyName, string valueName, string defaultValue = "0")
        {
            string value = (string)Registry.GetValue(keyName, valueName, defaultValue);
            if(value != null)
            {
                return value;
            }
            return defaultValue;
        }

        public static Settings Instance
        {
            get
            {
                lock (access)
                {
                    if (instance == null)
                    {
                        instance = new Settings();
                    }
                    return instance;
                }
            }
        }

        public string RootCACertThumbprint
        {
            get
            {
                lock (access)
                {
                    return rootCaCertThumbprint;
                }
            }
        }

        public string ServiceAddress
        {
            get
            {
                lock (access)
                {
                    return serviceAddress;
                }
            }
            set
            {
                lock (access)
                {
                    serviceAddress = value;
                }
            }
        }

        public string SuperuserPassword
        {
            get
            {
                lock (access)
                {
                    return superuserPassword;
                }
            }
        }
    }
}
