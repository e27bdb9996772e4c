/*
 * Describes one named attribute; ObjectTypeDetails links to an EntityMeta, so attribute
 * descriptions can nest entity descriptions recursively.
 */
namespace Dalsalix.Zalvalor.GraphQL.MetaDataModels
{
    public class AttributeMeta
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public EntityMeta ObjectTypeDetails { get; set; }
        public bool IsCollection { get; set; }
    }
}
