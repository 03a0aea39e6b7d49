/*
 * Keeps a list of order-keyed items in memory through a Storage instance and rewrites the whole
 * list as JSON after changes. AddData and RemoveData change the list that Storage holds, then Save
 * writes a snapshot of it; when Save is given an order id it also calls Sync, which starts a
 * background task.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace iikoConnectorForSymelin
{
    public class ListStorage<T> where T : IStorageItem
    {
        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            this.storage = new Storage<List<T>>(filename);
        }

        public void AddData( T item, bool sync = true)
        {
            // The item goes into the live list Storage holds, so GetAllData sees it at once; with
            // sync false nothing is written until a later Save.
            this.storage.GetData().Add(item);                        
            if (sync)
            {

                Save(item.orderId);
            }
        }

        public void RemoveData(Guid OrderId)
        {
            
            // Removes every entry with this id, duplicates included, then saves without an id so
            // Sync is not started.
            this.storage.GetData().RemoveAll((a) => { return a.orderId == OrderId; });
            this.Save();
        }

        internal T GetData(Guid OrderId)
        {
            // AddData allows duplicate ids, so the most recently added match wins; default(T) is
            // returned when none match.
            return this.storage.GetData().LastOrDefault((a) => { return a.orderId == OrderId; });
        }

        internal List<T> GetAllData()
        {
            return this.storage.GetData();
        }


        public void Sync(Guid orderId)
        {
            Task.Run(() =>
            {
                
                var terminals = PluginContext.Operations.GetTerminals();
                var Order = this.GetData(orderId);
                
            });
        }

        public void Save(Guid? orderId = null)
        {
            
            try
            {
                // A copy of the list is serialized and written under Storage's lock; any failure
                // is only logged.
                var s = this.storage.GetData().ToList();
                this.storage.Save(JsonConvert.SerializeObject(s));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            if (orderId != null)
            {
                Sync((Guid)orderId);
            }
        }

        internal void RemoveAllData()
        {
            this.storage.RemoveAllData();
        }
    }
}
