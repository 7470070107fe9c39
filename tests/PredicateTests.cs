/*
 * Checks the document-matching predicates against one fixed document: PredicateNode trees that
 * combine leaf predicates with And, Or and inversion, AnyField's free-text match across several
 * fields, and NamedField's comparison of one field by each MatchType. Every test reads the same
 * static DocumentInfo, so each expectation depends on its field values.
 */
using System;
using Xunit;

namespace DRAVEVIO.Robotics.RobotStudio.Documents.Tests
{
  public class PredicateTests
  {
    /// <summary>
    /// Shared by all tests; the fourth argument is the title and the fifth the document type, as
    /// the NamedField cases for title and Type show.
    /// </summary>
    private static readonly DocumentInfo Document = new DocumentInfo(null, "weld_cell.rslib", "weld_cell.rslib", "Station", "RSLIB File",
      "Ada", "R7", "two robots", null, 2047, new DateTime(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc));

    [Fact]
    public void PredicateNodesCombineTheirChildren()
    {
      PredicateNode yes = new PredicateNode(d => true);
      PredicateNode no = new PredicateNode(d => false);
      // Children is filled by a collection initializer; with one true and one false child the And
      // node is expected false and the Or node true.
      PredicateNode and = new PredicateNode(PredicateNode.Type.And) { Children = { yes, no } };
      PredicateNode or = new PredicateNode(PredicateNode.Type.Or) { Children = { yes, no } };
      // Invert turns this leaf's false into true, so the And node below gets two true children and
      // matches.
      PredicateNode notNo = new PredicateNode(d => false) { Invert = true };
      PredicateNode both = new PredicateNode(PredicateNode.Type.And) { Children = { yes, notNo } };

      Assert.False(and.Match(Document));
      Assert.True(or.Match(Document));
      Assert.True(both.Match(Document));
      // An Or node with only false children is expected not to match.
      Assert.False(new PredicateNode(PredicateNode.Type.Or) { Children = { no } }.Match(Document));
      // A Leaf node needs a predicate, so building one from the type alone is expected to throw.
      Assert.Throws<ArgumentException>(() => new PredicateNode(PredicateNode.Type.Leaf));
    }

    [Theory]
    [InlineData("WELD", true)]
    [InlineData("stat", true)]
    [InlineData("ada", true)]
    [InlineData("robots", true)]
    [InlineData("r7", true)]
    [InlineData("2026", true)]
    [InlineData("rslib", false)]
    public void AnyFieldLooksInTheNameTitleAuthorCommentsRevisionAndDate(string query, bool matches)
    {
      // Matching ignores case, as the upper-case and lower-case queries show; text that appears
      // only in the file extension and the document type is expected not to match.
      Assert.Equal(matches, new AnyField(query).Match(Document));
    }

    [Theory]
    [InlineData("FileName", "WELD_CELL.rslib", MatchType.Equals, true)]
    [InlineData("title", "tat", MatchType.Contains, true)]
    [InlineData("Type", "RSLIB", MatchType.Contains, true)]
    [InlineData("Author", "Bob", MatchType.Less, true)]
    [InlineData("Author", "Bob", MatchType.Greater, false)]
    [InlineData("Comments", "one", MatchType.Greater, true)]
    [InlineData("Revision", "r7", MatchType.Equals, true)]
    [InlineData("Date", "2026-03-04", MatchType.Equals, true)]
    [InlineData("Date", "2026-03-06", MatchType.Equals, false)]
    [InlineData("Date", "2026-01-01", MatchType.Greater, true)]
    [InlineData("Date", "2026-01-01", MatchType.Less, false)]
    [InlineData("Date", "2026", MatchType.Contains, true)]
    [InlineData("Date", "no date", MatchType.Equals, false)]
    [InlineData("Size", "1", MatchType.Equals, true)]
    [InlineData("Size", "2", MatchType.Less, true)]
    [InlineData("Size", "0", MatchType.Greater, true)]
    [InlineData("Size", "1", MatchType.Contains, true)]
    [InlineData("Size", "1.5", MatchType.Equals, false)]
    [InlineData("Publisher", "Ada", MatchType.Contains, false)]
    public void NamedFieldComparesTheNamedField(string field, string query, MatchType type, bool matches)
    {
      // Less and Greater compare the field against the query, so an author that sorts before the
      // query is Less. The size is expected to equal 1 and to lie between 0 and 2, while 1.5 does
      // not equal it. A date query that is not a date, or a field name such as Publisher, gives no
      // match.
      Assert.Equal(matches, new NamedField(field, query, type).Match(Document));
    }
  }
}
