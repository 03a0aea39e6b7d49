/*
 * Holds one object of type T loaded from a JSON file in the plugin data storage directory and
 * writes it back on Save. The constructor falls back to a new T when the file is missing, fails to
 * parse or holds null, then saves at once, creating the file when it was missing.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.IO;

namespace iikoConnectorForSymelin
{
    public class Storage<T> where T : class, new()
    {

        private string filename;
        private T data = null;
        /// <summary>
        /// Serializes file writes from both Save overloads; reads and changes made through GetData
        /// are not covered by it.
        /// </summary>
        private object lock_obj = new object();


        public Storage(string filename)
        {
            this.filename = filename;
            string file = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            

            if (!File.Exists(file))
            {
                data = new T();
            }
            else
            {
                try
                {
                    // A parse error is logged and leaves data null, which the check below replaces
                    // with a new T.
                    data = JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(file));
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                if (data == null)
                {
                    data = new T();
                }

            }
            Save();

        }

        public void Save()
        {
            try
            {
                lock (this.lock_obj)
                {
                    var data = JsonConvert.SerializeObject(this.data);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), data);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Writes the given text as is instead of serializing data, so the caller decides what
        /// reaches the file while the in-memory data stays unchanged.
        /// </summary>
        public void Save(string data)
        {
            try
            {
                lock (this.lock_obj)
                {

                    System.IO.File.WriteAllText(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), data);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
        }

        public void RemoveAllData()
        {
            // Replaces the object rather than clearing it, so references returned earlier by
            // GetData keep the old contents.
            this.data = new T();
            this.Save();
        }

        public T GetData()
        {
            // Returns the live object, not a copy; changes to it reach the file only at the next
            // Save.
            return this.data;
        }

    }
}
