/*
 * Declares a book entity whose Chapters hold nested Chapter items, each with its own string id and
 * name.
 */
using System;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Example.Entities
{
    public class Book : ZalvalorRootEntityBase, IRowLevelSecurity
    {
        public string Title { get; set; }
        public int Pages { get; set; }
        public DateTime PublishedOn { get; set; }
        public Chapter[] Chapters { get; set; }
    }

    /// <summary>
    /// Derives from no entity base, unlike Book.
    /// </summary>
    public class Chapter
    {
        public string ChapterId { get; set; }
        public string Name { get; set; }
    }
}
