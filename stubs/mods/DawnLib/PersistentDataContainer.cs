// Stand-in for the DawnLib mod (not the mod itself): its data containers, the values mods keep per
// save (DataContainer), and the ones written to a file of their own (PersistentDataContainer, e.g.
// ContractLCSaveFileN and SaveLCSaveFileN beside the game's LCSaveFileN). Fault included: SaveAsync
// writes its file wherever the container points, also on a player who joined someone else's game,
// whose containers still point at his own save slot.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dawn
{
    public partial class DataContainer
    {
        protected Dictionary<string, object> dictionary = new Dictionary<string, object>();

        public void Set<T>(string key, T value)
        {
            dictionary[key] = value;
        }
    }

    public partial class PersistentDataContainer : DataContainer
    {
        private readonly string _filePath;
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);

        public PersistentDataContainer(string filePath)
        {
            _filePath = filePath;
        }

        public async Task SaveAsync()
        {
            await _saveLock.WaitAsync();
            try
            {
                string json = JsonConvert.SerializeObject(dictionary, DawnLib.JSONSettings);
                await Task.Run(() => File.WriteAllText(_filePath, json));
            }
            finally
            {
                _saveLock.Release();
            }
        }
    }
}
