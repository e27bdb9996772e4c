/*
 * Holds one stored tag registration: the tag name, the entity type it applies to, the validator
 * type name, and whether validation runs.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class TagValidatorEntity : EntityBase
{
    public string TagName { get; set; }

    public string ValidatorType { get; set; }

    public bool ValidationRequire { get; set; }

    public string AppliesToEntity { get; set; }
}
