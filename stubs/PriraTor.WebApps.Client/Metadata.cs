// Stand-in for the indexing server's client library: metadata definitions and values. On the
// wire each carries its kind: "single", "collection" or "object".
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PriraTor.WebApps.Metadata.Values;

namespace PriraTor.WebApps.Metadata
{
    public abstract class MetadataDefinitionModel
    {
        public string Id { get; set; }

        public static MetadataDefinitionModel FromJson(JToken json)
        {
            var id = (string)json["id"];
            switch ((string)json["type"])
            {
                case "single":
                    return new SingleMetadataDefinitionModel { Id = id };
                case "collection":
                    return new CollectionMetadataDefinitionModel { Id = id, Member = FromJson(json["member"]) };
                case "object":
                    return new ObjectMetadataDefinitionModel { Id = id, Members = json["members"].Select(FromJson).ToList() };
                default:
                    throw new FormatException($"Unknown metadata definition type '{json["type"]}'.");
            }
        }
    }

    public class SingleMetadataDefinitionModel : MetadataDefinitionModel
    {
    }

    public class CollectionMetadataDefinitionModel : MetadataDefinitionModel
    {
        public MetadataDefinitionModel Member { get; set; }
    }

    public class ObjectMetadataDefinitionModel : MetadataDefinitionModel
    {
        public List<MetadataDefinitionModel> Members { get; set; }
    }

    public interface IMetadataCollection : IEnumerable<IMetaDataItem>
    {
    }

    public class MetadataCollection : List<IMetaDataItem>, IMetadataCollection
    {
        public MetadataCollection(IEnumerable<IMetaDataItem> items) : base(items)
        {
        }

        public static JArray ToJson(IEnumerable<IMetaDataItem> items)
        {
            return new JArray((items ?? Enumerable.Empty<IMetaDataItem>()).Select(ItemToJson));
        }

        private static JObject ItemToJson(IMetaDataItem item)
        {
            var json = new JObject { ["id"] = item.Id, ["name"] = item.Name };
            switch (item)
            {
                case SingleMetadataItem single:
                    json["type"] = "single";
                    json["value"] = single.Value;
                    break;
                case CollectionMetadataItem collection:
                    json["type"] = "collection";
                    json["items"] = ToJson((IEnumerable<IMetaDataItem>)collection);
                    break;
                case ObjectMetadataItem obj:
                    json["type"] = "object";
                    json["items"] = ToJson((IEnumerable<IMetaDataItem>)obj);
                    break;
            }
            return json;
        }
    }
}

namespace PriraTor.WebApps.Metadata.Values
{
    public interface IMetaDataItem
    {
        string Id { get; }
        string Name { get; set; }
    }

    public class SingleMetadataItem : IMetaDataItem
    {
        public SingleMetadataItem(string id, string value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CollectionMetadataItem : List<IMetaDataItem>, IMetaDataItem
    {
        public CollectionMetadataItem(string id, IEnumerable<IMetaDataItem> items) : base(items)
        {
            Id = id;
        }

        public string Id { get; }
        public string Name { get; set; }
    }

    public class ObjectMetadataItem : List<IMetaDataItem>, IMetaDataItem
    {
        public ObjectMetadataItem(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string Name { get; set; }
    }
}
