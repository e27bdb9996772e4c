/*
 * A restaurant with a Guid id, a name, phone numbers keyed by string and a list of menus.
 */
using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.GraphQL.Models;

public class Restaurant
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public Dictionary<string, string> Phones { get; set; }
    public List<Menu> Menus { get; set; }
}
