// Stand-in for the DawnLib mod (not the mod itself): the info DawnLib keeps for an item it has
// registered, found on the Item through Dawn.Interfaces.IDawnObject.DawnInfo, and its key.
namespace Dawn
{
    public partial class NamespacedKey
    {
        public string Namespace { get; }
        public string Key { get; }

        public NamespacedKey(string @namespace, string key)
        {
            Namespace = @namespace;
            Key = key;
        }

        public override string ToString() => Namespace + ":" + Key;
    }

    public partial class DawnItemInfo
    {
        public NamespacedKey Key { get; }
        public Item Item { get; }

        public DawnItemInfo(NamespacedKey key, Item item)
        {
            Key = key;
            Item = item;
        }
    }
}
