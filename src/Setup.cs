/*
 * Reads settings from a key=value file beside the executable and uses its server URL to fetch a
 * device's setup from the cloud. Settings is created once, on first use. Any key requested but not
 * yet in the file is appended with its default, so the file fills itself in. Setup passes the
 * user's credentials and IMEI to the cloud client and turns a successful response into a DefFile.
 */
using it.seneca.cloud;
using it.seneca.cloud.Responses;
using System;
using System.Collections.Generic;
using System.IO;

namespace My3SCD
{
    public class Settings
    {
        private static Settings _Instance;
        private readonly string fileName;
        private readonly Dictionary<string, string> valuePairs;

        #region " VALUES"
        /// <summary>
        /// Fileserver URL
        /// </summary>
        public string URL_SERVER
        {
            get
            {
                return GetValue("URL Remote Production Server", "https://cloud.vendor.example");
            }
        }
        #endregion

        public static Settings Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new Settings();
                }
                return _Instance;
            }
        }

        private Settings()
        {
            fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.dat");
            valuePairs = ReadFromFile();

            // PRIMA VOLTA CHE NON ESISTE IL FILE
            if (!File.Exists(fileName))
            {
                // On first run, InitAllValues reads every property, and each getter appends its
                // default to config.dat. The formatted text it builds is not used.
                InitAllValues();
            }
        }

        private void InitAllValues()
        {
            var props = typeof(Settings).GetProperties();
            string text;

            foreach (var prop in props)
            {
                text = string.Format("{0,-36} [{1,-67}]{2}", prop.Name, prop.PropertyType, "|Value: ");

                // The static Instance property is skipped. Reading it here, while _Instance is
                // still null, would construct another Settings and recurse.
                if (prop.PropertyType != typeof(Settings))
                {
                    text += string.Format("{0}", prop.GetValue(this));
                }
            }
        }

        /// <summary>
        /// Inizializza i valori nel file e nel valuePairs, se non esiste ancora una chiave
        /// si utilizza la stessa STRINGA DELLO SPECIFICO SETTINGS
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private void InitValue(string key, string value)
        {
            SaveToFile(key, value);
            valuePairs?.Add(key, value);
        }

        private Dictionary<string, string> ReadFromFile()
        {
            var result = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(fileName)) return result;

                // LEGGO SEPARANDO CIO' CHE è A SINISTRA E DESTRA DELL'UGUALE
                foreach (var line in File.ReadAllLines(fileName))
                {
                    // Splitting into at most two parts keeps any '=' inside the value. Lines
                    // without '=' are skipped, and for a repeated key the first line wins.
                    var temp = line.Split(new[] { '=' }, 2);
                    if (temp.Length == 2)
                    {
                        // RIMUOVE SPAZI E TAB VARI A INIZIO E FINE
                        string key = temp[0].Trim();
                        string value = temp[1].Trim();
                        if (!result.ContainsKey(key))
                            result.Add(key, value);
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // ReadAllLines throws before anything is added, so a read error yields an empty
                // dictionary and every key falls back to its default.
                return result;
            }
        }

        private void SaveToFile(string key, string value)
        {
            try
            {
                // Write errors are swallowed. A default that can't be saved still serves this
                // session from valuePairs and is appended again on the next run.
                File.AppendAllText(fileName, string.Format("{0}={1}\r\n", key, value));
            }
            catch (Exception)
            {
            }
        }

        public string GetValue(string key, string _default)
        {
            if (valuePairs.ContainsKey(key))
            {
                return valuePairs[key];
            }
            else
            {
                this.InitValue(key, _default);
                return _default;
            }
        }
    }

    class Setup
    {
        Cloud cloud;

        public Setup()
        {
            cloud = new Cloud(Settings.Instance.URL_SERVER);
        }

        public DefFile Credentials(string username, string password, string imei)
        {
            ResponseDeviceSetup response = cloud.Setup(username, password, Settings.Instance.URL_SERVER).DeviceSetup(imei);
            // A failed response becomes an exception carrying the server's errors, which
            // MainWindow.Run catches and shows.
            if (!response.success)
                throw new Exception((string)response.errors);

            return new DefFile(response);
        }
    }
}
