/*
 * Keeps plugin data as a JSON file in the plugin's data storage directory. Storage<T> loads or
 * creates one object and writes it back on Save, and ListStorage<T> keeps a list of items keyed by
 * order id on top of it. Callers change the live list in memory and choose when to save, except
 * for per-order and whole-list removals, which save at once.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.BravaTro
{
    public class LANRODEXData : IStorageItem
    {
        public Guid orderId { get; set; }
        public string card { get; set; }
        public BalanceResponse balance { get; set; }
        public TransactionResponse transaction_response { get; set; }
    }

    public class Storage<T>
        where T : class, new()
    {
        private string filename;
        private T data;

        /// <summary>
        /// A missing file, or a file whose JSON deserializes to null, starts from a new T; the
        /// immediate Save writes that state to disk.
        /// </summary>
        public Storage(string filename)
        {
            this.filename = filename;
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new T();
                }
            }
            Save();
        }

        /// <summary>
        /// Guards only the file write; reads and changes of data happen outside it.
        /// </summary>
        private object lock_obj = new object();
        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        /// <summary>
        /// Returns the live object, which ListStorage changes in place.
        /// </summary>
        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T>
        where T : IStorageItem
    {
        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        /// <summary>
        /// Adds in memory only; the caller must call Save to persist it.
        /// </summary>
        public void AddData(T item)
        {
            storage.GetData().Add(item);
        }

        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            this.Save();
        }

        internal T GetData(Guid OrderId)
        {
            // One order can hold several entries when items are added without removal; the last
            // one added is returned.
            return storage.GetData().Where(a => a.orderId == OrderId).LastOrDefault();
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        public void Save()
        {
            storage.Save();
        }

        internal void RemoveAllata() => storage.RemoveAllData();
    }

    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
