/*
 * A menu with a name and a Guid identifier. Restaurant holds a list of these.
 */
using System;

namespace Dalsalix.Zalvalor.GraphQL.Models;

public class Menu
{
    public string Name { get; set; }
    public Guid Id { get; set; }
}
