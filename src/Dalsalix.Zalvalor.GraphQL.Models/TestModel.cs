/*
 * A simple record of a Guid id, a user name and an integer age.
 */
using System;

namespace Dalsalix.Zalvalor.GraphQL.Models;

public class TestModel
{
    public Guid Id { get; set; }
    public string UserName { get; set; }
    public int Age { get; set; }
}
