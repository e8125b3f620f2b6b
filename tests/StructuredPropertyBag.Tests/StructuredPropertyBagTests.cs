/*
 * Exercises StructuredPropertyBag through xUnit facts, each building its own bag, driving it
 * through public calls and asserting values, counts, sorted name lists, dirty flags and the
 * exceptions thrown. The facts cover sections and paths, the five typed properties, wildcard and
 * recursive queries, renames across a subtree, delimiters and valid names, dirty tracking, SPB XML
 * as text and as files, copies, size estimates and the path cache. The test class holds only
 * constants and static helpers, so facts share no instance state. Two facts flip static switches
 * and restore them in finally blocks, which is why parallel runs are turned off.
 */
using System;
using System.IO;
using System.Xml;
using Taldanor;
using Xunit;

// CacheEnabled and BackwardsCompatibleValidPathDelimiterCharsEnabled are static, so no two tests
// may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Taldanor.Tests {

public class StructuredPropertyBagTests {
    /// <summary>
    /// Short aliases for the nested enum values keep the PropertyType and ByType assertions
    /// readable.
    /// </summary>
    private const StructuredPropertyBag.PropertyTypeEnu BooleanType       = StructuredPropertyBag.PropertyTypeEnu.BooleanPropertyType;
    private const StructuredPropertyBag.PropertyTypeEnu IntegerType       = StructuredPropertyBag.PropertyTypeEnu.IntegerPropertyType;
    private const StructuredPropertyBag.PropertyTypeEnu FloatingPointType = StructuredPropertyBag.PropertyTypeEnu.FloatingPointPropertyType;
    private const StructuredPropertyBag.PropertyTypeEnu BinaryType        = StructuredPropertyBag.PropertyTypeEnu.BinaryPropertyType;
    private const StructuredPropertyBag.PropertyTypeEnu TextType          = StructuredPropertyBag.PropertyTypeEnu.TextPropertyType;

    // Sections and paths

    [Fact]
    public void SectionsAreCreatedRenamedEmptiedAndRemoved() {
        // Calling CreatePath twice for "Net.Http" must not duplicate anything: the tree still
        // holds exactly two sections, Net and Http. So CreatePath makes missing levels and accepts
        // ones that already exist.
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("Net.Http");
        bag.CreatePath("Net.Http");
        Assert.Equal(2 , bag.TotalNumberOfSections(""));
        Assert.True(bag.IsPath("Net.Http"));
        // "http" finds the section added as "Http", so section lookups ignore case.
        Assert.True(bag.IsSection("Net" , "http"));
        bag.AddSection("Net" , "Ftp");
        bag.AddIntegerProperty("Net.Ftp" , "Port" , 21);
        Assert.False(bag.IsSectionEmpty("Net" , "Ftp"));
        // RemoveAllSectionContent empties Ftp but keeps it, so IsSectionEmpty turns from false to
        // true while the section is still there to be renamed.
        bag.RemoveAllSectionContent("Net" , "Ftp");
        Assert.True(bag.IsSectionEmpty("Net" , "Ftp"));
        // After the rename the old path no longer resolves and the new one does; removing Sftp
        // then leaves Http as Net's only child.
        bag.RenameSection("Net" , "Ftp" , "Sftp");
        Assert.False(bag.IsPath("Net.Ftp"));
        Assert.True(bag.IsPath("Net.Sftp"));
        bag.RemoveSection("Net" , "Sftp");
        Assert.Equal(new string[] {"Http"} , bag.SectionNames("Net"));
    }

    [Fact]
    public void SectionCallsRejectDuplicateInvalidAndUnknownNames() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("Net");
        // "NET" clashes with the existing "Net" regardless of case, "a.b" contains the default
        // delimiter, and an unknown parent path cannot take a child, so all three calls throw.
        Assert.Throws<ArgumentException>(() => bag.AddSection("" , "NET"));
        Assert.Throws<ArgumentException>(() => bag.AddSection("" , "a.b"));
        Assert.Throws<ArgumentException>(() => bag.AddSection("Missing" , "a"));
        Assert.Throws<ArgumentException>(() => bag.RemoveSection("" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.RenameSection("" , "Missing" , "a"));
        Assert.Throws<ArgumentException>(() => bag.RenameSection("" , "Net" , "a/b"));
        Assert.Throws<ArgumentException>(() => bag.IsSectionEmpty("" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.NumberOfSections("Missing"));
        // Unlike the calls above, IsSection and IsPath answer false instead of throwing; ".Net"
        // starts with an empty segment and is not a path.
        Assert.False(bag.IsSection("Missing" , "Net"));
        Assert.False(bag.IsPath(".Net"));
    }

    // Typed properties

    [Fact]
    public void EachPropertyTypeIsAddedSetReadRenamedAndRemoved() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        // The array is kept so that Assert.Same below can require the getter to return this very
        // object.
        byte[]                  key = new byte[] {3 , 4};
        bag.CreatePath("S");
        bag.AddBooleanProperty("S" , "B" , true);
        bag.AddIntegerProperty("S" , "I" , 1);
        bag.AddFloatingPointProperty("S" , "F" , 1.5);
        bag.AddBinaryProperty("S" , "Bin" , new byte[] {1});
        bag.AddTextProperty("S" , "T" , "a");
        // Each setter is given a value of the type the property was added with; the reads then
        // check both the new values and that PropertyType still reports the type fixed when the
        // property was added.
        bag.SetBooleanPropertyValue("S" , "B" , false);
        bag.SetIntegerPropertyValue("S" , "I" , 2);
        bag.SetFloatingPointPropertyValue("S" , "F" , 2.5);
        bag.SetBinaryPropertyValue("S" , "Bin" , key);
        bag.SetTextPropertyValue("S" , "T" , "b");
        Assert.False(bag.BooleanPropertyValue("S" , "B"));
        Assert.Equal(2 , bag.IntegerPropertyValue("S" , "I"));
        Assert.Equal(2.5 , bag.FloatingPointPropertyValue("S" , "F"));
        Assert.Same(key , bag.BinaryPropertyValue("S" , "Bin"));
        // "t" finds the property added as "T", so property lookups ignore case too.
        Assert.Equal("b" , bag.TextPropertyValue("S" , "t"));
        Assert.Equal(BooleanType , bag.PropertyType("S" , "B"));
        Assert.Equal(IntegerType , bag.PropertyType("S" , "I"));
        Assert.Equal(FloatingPointType , bag.PropertyType("S" , "F"));
        Assert.Equal(BinaryType , bag.PropertyType("S" , "Bin"));
        Assert.Equal(TextType , bag.PropertyType("S" , "T"));
        bag.RenameProperty("S" , "I" , "Count");
        bag.RemoveProperty("S" , "T");
        Assert.Equal(new string[] {"B" , "Bin" , "Count" , "F"} , bag.PropertyNames("S"));
        Assert.Equal(2 , bag.IntegerPropertyValue("S" , "Count"));
    }

    [Fact]
    public void CreateIfNotExistAddsMissingPropertiesAndKeepsExistingValues() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        byte[]                  key = new byte[] {1};
        // With the last argument true, each setter adds the missing property to the root path "",
        // which is the bag itself.
        bag.SetBooleanPropertyValue("" , "B" , true , true);
        bag.SetIntegerPropertyValue("" , "I" , 3 , true);
        bag.SetFloatingPointPropertyValue("" , "F" , 0.5 , true);
        bag.SetBinaryPropertyValue("" , "Bin" , key , true);
        bag.SetTextPropertyValue("" , "T" , "t" , true);
        // For an existing property, the getter with create set to true returns the stored value
        // and ignores the default: true rather than false, and 3 rather than 9.
        Assert.True(bag.BooleanPropertyValue("" , "B" , true , false));
        Assert.Equal(3 , bag.IntegerPropertyValue("" , "I" , true , 9));
        Assert.Equal(0.5 , bag.FloatingPointPropertyValue("" , "F" , true , 9.0));
        Assert.Same(key , bag.BinaryPropertyValue("" , "Bin" , true , null));
        Assert.Equal("t" , bag.TextPropertyValue("" , "T" , true , "x"));
        // For a missing name, the getter adds the property with the default and returns that
        // default. The five additions bring the count to 5 + 5 = 10, and a plain read of I2 then
        // gives 7.
        Assert.False(bag.BooleanPropertyValue("" , "B2" , true , false));
        Assert.Equal(7 , bag.IntegerPropertyValue("" , "I2" , true , 7));
        Assert.Equal(7.5 , bag.FloatingPointPropertyValue("" , "F2" , true , 7.5));
        Assert.Same(key , bag.BinaryPropertyValue("" , "Bin2" , true , key));
        Assert.Equal("x" , bag.TextPropertyValue("" , "T2" , true , "x"));
        Assert.Equal(10 , bag.NumberOfProperties(""));
        Assert.Equal(7 , bag.IntegerPropertyValue("" , "I2"));
        // With the create flag false, a missing property makes both the setter and the getter
        // throw.
        Assert.Throws<ArgumentException>(() => bag.SetIntegerPropertyValue("" , "Missing" , 1 , false));
        Assert.Throws<ArgumentException>(() => bag.TextPropertyValue("" , "Missing" , false , "x"));
    }

    [Fact]
    public void PropertyCallsRejectWrongTypesMissingNamesAndUnknownPaths() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.AddIntegerProperty("" , "Port" , 1);
        bag.AddIntegerProperty("" , "Other" , 2);
        // "PORT" clashes with the integer "Port" even though the new property would be text, so
        // names are unique across types.
        Assert.Throws<ArgumentException>(() => bag.AddTextProperty("" , "PORT" , "x"));
        Assert.Throws<ArgumentException>(() => bag.AddTextProperty("" , "a.b" , "x"));
        Assert.Throws<ArgumentException>(() => bag.TextPropertyValue("" , "Port"));
        // A type mismatch still throws when the create flag is true, so the flag never overrides
        // the stored type.
        Assert.Throws<ArgumentException>(() => bag.SetBooleanPropertyValue("" , "Port" , true , true));
        Assert.Throws<ArgumentException>(() => bag.FloatingPointPropertyValue("" , "Port" , true , 1.0));
        Assert.Throws<ArgumentException>(() => bag.IntegerPropertyValue("" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.SetBinaryPropertyValue("" , "Missing" , null));
        Assert.Throws<ArgumentException>(() => bag.IntegerPropertyValue("Nowhere" , "Port"));
        Assert.Throws<ArgumentException>(() => bag.PropertyType("" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.RemoveProperty("" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.RenameProperty("" , "Missing" , "New"));
        // "other" clashes with "Other" regardless of case, and "a/b" is not a valid name.
        Assert.Throws<ArgumentException>(() => bag.RenameProperty("" , "Port" , "other"));
        Assert.Throws<ArgumentException>(() => bag.RenameProperty("" , "Port" , "a/b"));
        // After every rejected call above, Port still holds 1, so none of them changed it.
        Assert.Equal(1 , bag.IntegerPropertyValue("" , "Port"));
    }

    // Queries

    private static StructuredPropertyBag QueryBag() {
        // Fixture: Net has three child sections and four properties of three types, and Net.Http
        // holds one more integer, Port, which the recursive queries must reach.
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("Net.Http");
        bag.CreatePath("Net.Https");
        bag.CreatePath("Net.Ftp");
        bag.AddIntegerProperty("Net" , "Port1" , 1);
        bag.AddIntegerProperty("Net" , "Port2" , 2);
        bag.AddTextProperty("Net" , "Host" , "h");
        bag.AddBooleanProperty("Net" , "Debug" , true);
        bag.AddIntegerProperty("Net.Http" , "Port" , 80);
        return bag;
    }

    [Fact]
    public void CountsCoverDirectAndNestedEntries() {
        StructuredPropertyBag   bag = QueryBag();
        // Direct counts look only at Net, while Total counts look through the subtree. From the
        // root that gives 4 sections (Net plus its three children) and 5 properties, because
        // Net.Http.Port is included.
        Assert.Equal(3 , bag.NumberOfSections("Net"));
        Assert.Equal(4 , bag.TotalNumberOfSections(""));
        Assert.Equal(4 , bag.NumberOfProperties("Net"));
        Assert.Equal(5 , bag.TotalNumberOfProperties(""));
        Assert.Equal(2 , bag.NumberOfPropertiesByType("Net" , IntegerType));
        // "port?" matches Port1 and Port2 regardless of case; "?" takes exactly one character.
        // "*o*" among text properties finds only Host, and "Http*" finds Http and Https because
        // "*" may match nothing.
        Assert.Equal(2 , bag.NumberOfPropertiesByWildCardPattern("Net" , "port?"));
        Assert.Equal(1 , bag.NumberOfPropertiesByTypeAndWildCardPattern("Net" , TextType , "*o*"));
        Assert.Equal(2 , bag.NumberOfSectionsByWildCardPattern("Net" , "Http*"));
    }

    [Fact]
    public void NameListsAreSortedAndFiltered() {
        StructuredPropertyBag   bag = QueryBag();
        // Name lists come back sorted, not in the order the names were added.
        Assert.Equal(new string[] {"Ftp" , "Http" , "Https"} , bag.SectionNames("Net"));
        Assert.Equal(new string[] {"Http" , "Https"} , bag.SectionNamesByWildCardPattern("Net" , "h*"));
        Assert.Equal(new string[] {"Debug" , "Host" , "Port1" , "Port2"} , bag.PropertyNames("Net"));
        Assert.Equal(new string[] {"Port1" , "Port2"} , bag.PropertyNamesByType("Net" , IntegerType));
        // "Port?*" needs at least one character after "Port", and no floating-point property under
        // Net yields an empty array rather than an exception.
        Assert.Equal(new string[] {"Port1" , "Port2"} , bag.PropertyNamesByWildCardPattern("Net" , "Port?*"));
        Assert.Equal(new string[] {"Debug"} , bag.PropertyNamesByTypeAndWildCardPattern("Net" , BooleanType , "*"));
        Assert.Empty(bag.PropertyNamesByType("Net" , FloatingPointType));
    }

    [Fact]
    public void RecursiveSearchesKeepTheStartPathAsPrefix() {
        StructuredPropertyBag   bag = QueryBag();
        // Returned paths begin with the start path and are sorted; the start section itself is not
        // listed.
        Assert.Equal(new string[] {"Net.Ftp" , "Net.Http" , "Net.Https"} , bag.AllSectionPathNames("Net"));
        // ByName compares the whole name regardless of case, so "HTTP" finds Net.Http but not
        // Net.Https, while "Http?" finds only the five-letter Https.
        Assert.Equal(new string[] {"Net.Http"} , bag.AllSectionPathNamesByName("" , "HTTP"));
        Assert.Equal(new string[] {"Net.Https"} , bag.AllSectionPathNamesByWildCardPattern("" , "Http?"));
        Assert.Equal(new string[] {"Net.Debug" , "Net.Host" , "Net.Http.Port" , "Net.Port1" , "Net.Port2"} , bag.AllPropertyPathNames("Net"));
        // "port" matches only the property named exactly Port, so Net.Port1 and Net.Port2 are left
        // out.
        Assert.Equal(new string[] {"Net.Http.Port"} , bag.AllPropertyPathNamesByName("" , "port"));
        Assert.Equal(new string[] {"Net.Port1" , "Net.Port2"} , bag.AllPropertyPathNamesByWildCardPattern("" , "Port?*"));
        // Across the tree there are three integers; "Net.Http.Port" sorts before "Net.Port1"
        // because "H" comes before "P".
        Assert.Equal(new string[] {"Net.Http.Port" , "Net.Port1" , "Net.Port2"} , bag.AllPropertyPathNamesByType("" , IntegerType));
        Assert.Equal(new string[] {"Net.Http.Port"} , bag.AllPropertyPathNamesByTypeAndName("Net" , IntegerType , "PORT"));
        Assert.Equal(new string[] {"Net.Host"} , bag.AllPropertyPathNamesByTypeAndWildCardPattern("Net" , TextType , "H*"));
        // Recursive searches throw for an unknown start path instead of returning an empty list.
        Assert.Throws<ArgumentException>(() => bag.AllPropertyPathNames("Missing"));
        Assert.Throws<ArgumentException>(() => bag.AllSectionPathNames("Missing"));
    }

    // Renaming across a subtree

    [Fact]
    public void RenameAllSectionsRenamesNestedSectionsOfTheSameName() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        // Three nested sections share the name "a", so a single call must rename every level,
        // giving z, z.z and z.z.z.
        bag.CreatePath("a.a.a");
        Assert.True(bag.RenameAllSections("" , "a" , "z"));
        Assert.Equal(new string[] {"z" , "z.z" , "z.z.z"} , bag.AllSectionPathNames(""));
    }

    [Fact]
    public void RenameAllSectionsStopsOnACollisionWithinTheStartPath() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("x.Old");
        bag.CreatePath("y.New");
        // From the root, y.New already lies within the searched subtree, so the call returns false
        // and x.Old is left as it was. Starting at x, no New exists below, so the rename succeeds
        // and leaves two sections named New in different branches.
        Assert.False(bag.RenameAllSections("" , "Old" , "New"));
        Assert.True(bag.IsPath("x.Old"));
        Assert.True(bag.RenameAllSections("x" , "Old" , "New"));
        Assert.Equal(new string[] {"x.New" , "y.New"} , bag.AllSectionPathNamesByName("" , "New"));
    }

    [Fact]
    public void RenameAllPropertiesChecksCollisionsByNameOrByType() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("x");
        bag.CreatePath("y");
        bag.AddIntegerProperty("" , "P" , 1);
        bag.AddIntegerProperty("x" , "P" , 2);
        bag.AddTextProperty("y" , "Q" , "q");
        bag.AddTextProperty("x" , "T" , "t");
        // A text property Q already exists under y, though not beside any P, so the rename from P
        // to Q fails and both P properties stay.
        Assert.False(bag.RenameAllProperties("" , "P" , "Q"));
        Assert.Equal(new string[] {"P" , "x.P"} , bag.AllPropertyPathNamesByName("" , "P"));
        // Limited to integers, the text Q under y does not count, so P and x.P become Q and x.Q.
        Assert.True(bag.RenameAllPropertiesByType("" , IntegerType , "P" , "Q"));
        Assert.Equal(new string[] {"Q" , "x.Q"} , bag.AllPropertyPathNamesByType("" , IntegerType));
        // The text property x.T makes renaming the text Q to T fail, and y.Q stays. With no R
        // anywhere, the plain rename then turns all three Q properties into R.
        Assert.False(bag.RenameAllPropertiesByType("" , TextType , "Q" , "T"));
        Assert.True(bag.IsProperty("y" , "Q"));
        Assert.True(bag.RenameAllProperties("" , "Q" , "R"));
        Assert.Equal(new string[] {"R" , "x.R" , "x.T" , "y.R"} , bag.AllPropertyPathNames(""));
    }

    // WildCardMatch

    [Fact]
    public void WildCardMatchHandlesStarQuestionMarkAndCase() {
        // The third argument turns on case-insensitive matching. "a**" shows that repeated stars
        // are allowed. "*bc" on "abcbc" must pin the final "bc" after the star takes "abc". "a?"
        // and "ab" fail on "abc" because the pattern must cover the whole string.
        Assert.True(StructuredPropertyBag.WildCardMatch("Port1" , "P*1" , true));
        Assert.True(StructuredPropertyBag.WildCardMatch("abc" , "a**" , true));
        Assert.True(StructuredPropertyBag.WildCardMatch("abcbc" , "*bc" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("abc" , "*d" , true));
        Assert.True(StructuredPropertyBag.WildCardMatch("abc" , "a?c" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("abc" , "a?" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("abc" , "ab" , true));
        Assert.True(StructuredPropertyBag.WildCardMatch("ABC" , "a*c" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("ABC" , "a*c" , false));
        Assert.True(StructuredPropertyBag.WildCardMatch("abc" , "ABC" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("abc" , "ABC" , false));
    }

    [Fact]
    public void WildCardMatchRejectsEmptyInputAndWildcardsInTheString() {
        // An empty string or an empty pattern never matches, even with "*", and a string that
        // itself contains "*" or "?" is refused even when the pattern would match it literally.
        Assert.False(StructuredPropertyBag.WildCardMatch("" , "*" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("a" , "" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("a*" , "*" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("a?" , "a?" , true));
    }

    [Fact]
    public void WildCardMatchLetsATrailingStarFollowAQuestionMark() {
        // A trailing "*" after "?" may match nothing: on "ab", "?" takes "b" and "*" takes
        // nothing. On "bbab", "*" takes "bb", then "a" matches, "?" takes "b" and the last "*" is
        // empty. "a" fails because "?" still needs one character.
        Assert.True(StructuredPropertyBag.WildCardMatch("ab" , "a?*" , true));
        Assert.True(StructuredPropertyBag.WildCardMatch("b" , "?*" , true));
        Assert.True(StructuredPropertyBag.WildCardMatch("bbab" , "*a?*" , true));
        Assert.True(StructuredPropertyBag.WildCardMatch("ab" , "ab*" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("ab" , "ab?" , true));
        Assert.False(StructuredPropertyBag.WildCardMatch("a" , "a?*" , true));
    }

    // Paths and names

    [Fact]
    public void PathsSplitAtTheFirstOrLastDelimiter() {
        string                  first;
        string                  rest;
        // SplitPathFromTop cuts at the first delimiter into the first segment and the remainder; a
        // single segment gives an empty remainder. A leading delimiter gives an empty first
        // segment and false, and an empty path gives false.
        Assert.True(StructuredPropertyBag.SplitPathFromTop("a.b.c" , '.' , out first , out rest));
        Assert.Equal("a" , first);
        Assert.Equal("b.c" , rest);
        Assert.True(StructuredPropertyBag.SplitPathFromTop("a" , '.' , out first , out rest));
        Assert.Equal("a" , first);
        Assert.Equal("" , rest);
        Assert.False(StructuredPropertyBag.SplitPathFromTop(".a" , '.' , out first , out rest));
        Assert.Equal("" , first);
        Assert.False(StructuredPropertyBag.SplitPathFromTop("" , '.' , out first , out rest));
        // SplitPathFromBottom cuts at the last delimiter, and its out arguments come in the order
        // remainder then last segment: "a/b/c" gives "a/b" and "c".
        Assert.True(StructuredPropertyBag.SplitPathFromBottom("a/b/c" , '/' , out rest , out first));
        Assert.Equal("a/b" , rest);
        Assert.Equal("c" , first);
        Assert.True(StructuredPropertyBag.SplitPathFromBottom("c" , '/' , out rest , out first));
        Assert.Equal("" , rest);
        Assert.Equal("c" , first);
        Assert.False(StructuredPropertyBag.SplitPathFromBottom("" , '/' , out rest , out first));
    }

    [Fact]
    public void PathDelimiterIsPushedDownAndAnInvalidOneIgnored() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("a.b");
        // '/' is accepted and the later '#' is ignored, leaving '/'. The existing child section
        // "a" reports '/' as well, so the setting reaches sections that already exist.
        bag.PathDelimiter = '/';
        bag.PathDelimiter = '#';
        Assert.Equal('/' , bag.PathDelimiter);
        Assert.Equal('/' , bag.StructuredPropertyBagByReference("a").PathDelimiter);
        // Paths now use '/', and the results are joined with it too. "a.b" no longer resolves,
        // because it is read as a single name.
        bag.AddSection("a/b" , "c");
        Assert.Equal(new string[] {"a/b" , "a/b/c"} , bag.AllSectionPathNames("a"));
        Assert.False(bag.IsPath("a.b"));
    }

    [Fact]
    public void ValidNamesFollowTheActiveDelimiterSet() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        // By default '/', '\\' and '.' are all refused in names. MakeValidName replaces each of
        // them with '_' and turns an empty name into "_".
        Assert.True(bag.IsValidName("a_b"));
        Assert.False(bag.IsValidName("a/b"));
        Assert.False(bag.IsValidName(""));
        Assert.Equal("a_b_c_d" , bag.MakeValidName("a/b\\c.d"));
        Assert.Equal("_" , bag.MakeValidName(""));
        try {
            // The static switch changes the refused set: '/' becomes a valid name character while
            // '.' stays refused, and '/' can then no longer be chosen as delimiter, so the bag
            // keeps '.'. The finally block restores the static for later tests.
            StructuredPropertyBag.BackwardsCompatibleValidPathDelimiterCharsEnabled = true;
            Assert.True(bag.IsValidName("a/b"));
            Assert.False(bag.IsValidName("a.b"));
            Assert.Equal("a/b_c" , bag.MakeValidName("a/b.c"));
            bag.PathDelimiter = '/';
            Assert.Equal('.' , bag.PathDelimiter);
        } finally {
            StructuredPropertyBag.BackwardsCompatibleValidPathDelimiterCharsEnabled = false;
        }
    }

    // Dirty tracking

    [Fact]
    public void OnlyRealChangesMakeABagDirty() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        // A new bag starts clean, and adding a section and a property makes it dirty.
        Assert.False(bag.IsDirty());
        bag.CreatePath("a");
        bag.AddIntegerProperty("a" , "P" , 1);
        Assert.True(bag.IsDirty());
        // Clearing at the top also clears the flag of section a below it.
        bag.SetIsDirty(false);
        Assert.False(bag.IsSectionDirty("" , "a"));
        // Writing the same value 1 dirties neither the property nor the bag; writing 2 dirties
        // both, so a change shows at the top.
        bag.SetIntegerPropertyValue("a" , "P" , 1);
        Assert.False(bag.IsPropertyDirty("a" , "P"));
        Assert.False(bag.IsDirty());
        bag.SetIntegerPropertyValue("a" , "P" , 2);
        Assert.True(bag.IsPropertyDirty("a" , "P"));
        Assert.True(bag.IsDirty());
        bag.SetIsDirty(false);
        Assert.False(bag.IsPropertyDirty("a" , "P"));
        Assert.False(bag.IsSectionDirty("" , "a"));
    }

    [Fact]
    public void DirtStateTellsDirectFromIndirect() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bool                    isDirty;
        bool                    isIndirectlyDirty;
        bag.CreatePath("a");
        bag.AddIntegerProperty("a" , "P" , 1);
        bag.SetIsDirty(false);
        // With only the property marked, the section reports isDirty and isIndirectlyDirty both
        // true, the second meaning the dirt lies below it. Marking the section itself with a clean
        // property gives dirty but not indirectly dirty.
        bag.SetIsPropertyDirty("a" , "P" , true);
        bag.GetIsSectionDirty("" , "a" , out isDirty , out isIndirectlyDirty);
        Assert.True(isDirty);
        Assert.True(isIndirectlyDirty);
        bag.SetIsPropertyDirty("a" , "P" , false);
        bag.SetIsSectionDirty("" , "a" , true);
        bag.GetIsSectionDirty("" , "a" , out isDirty , out isIndirectlyDirty);
        Assert.True(isDirty);
        Assert.False(isIndirectlyDirty);
        // At bag level, the dirty section a counts as indirect dirt.
        bag.GetIsDirty(out isDirty , out isIndirectlyDirty);
        Assert.True(isDirty);
        Assert.True(isIndirectlyDirty);
        // After SetIsDirty(true), the bag reports itself dirty but no longer indirectly dirty,
        // even though section a had been marked dirty just before.
        bag.SetIsDirty(true);
        bag.GetIsDirty(out isDirty , out isIndirectlyDirty);
        Assert.True(isDirty);
        Assert.False(isIndirectlyDirty);
        bag.SetIsSectionDirty("" , "a" , false);
        bag.SetIsDirty(false);
        bag.GetIsDirty(out isDirty , out isIndirectlyDirty);
        Assert.False(isDirty);
        Assert.False(isIndirectlyDirty);
        // The dirty-flag calls throw for unknown property and section names.
        Assert.Throws<ArgumentException>(() => bag.IsPropertyDirty("a" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.SetIsSectionDirty("" , "Missing" , true));
    }

    // SPB XML as text

    [Fact]
    public void FormattedSpbXmlRoundTripsInAFixedOrder() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root" , true);
        StructuredPropertyBag   copy = new StructuredPropertyBag();
        // Sections and properties are added out of order so that the output order can be checked.
        bag.CreatePath("b.c");
        bag.CreatePath("a");
        bag.AddTextProperty("" , "T" , "x<y \"z\"");
        bag.AddIntegerProperty("" , "Z" , 1);
        bag.AddIntegerProperty("" , "A" , 2);
        bag.AddBooleanProperty("" , "B" , true);
        string                  xml = bag.SpbXml();
        // Expected order: sections first, sorted (a, then b with its child c), then properties
        // grouped by type tag with booleans before integers before text, and integers sorted A
        // before Z.
        string[]                inOrder = new string[] {"name=\"a\"" , "name=\"b\"" , "name=\"c\"" , "NTP_BOOL" , "name=\"A\"" , "name=\"Z\"" , "NTP_TXT"};
        for(int index = 1; index < inOrder.Length; index++) {
            // Each marker must appear after the one before it; the marker is also passed as the
            // failure message.
            Assert.True(xml.IndexOf(inOrder[index - 1]) < xml.IndexOf(inOrder[index]) , inOrder[index]);
        }
        // The parsed copy equals the original, the text with '<' and quotes survives escaping, and
        // loading leaves the copy clean.
        copy.SetSpbXml(xml);
        Assert.True(copy.Equals(bag));
        Assert.Equal("x<y \"z\"" , copy.TextPropertyValue("" , "T"));
        Assert.False(copy.IsDirty());
        // A second SetSpbXml replaces the content, and a self-closing SPB element reads as an
        // empty section.
        copy.SetSpbXml("<SPB name=\"r\"><SPB name=\"e\" /><NTP_INT name=\"P\" value=\"1\" /></SPB>");
        Assert.True(copy.IsSectionEmpty("" , "e"));
        Assert.True(copy.IsProperty("" , "P"));
    }

    [Fact]
    public void SpbXmlHeaderIsWrittenOnRequest() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root" , false , true);
        // The third constructor argument adds the XML declaration. An empty bag is written as bare
        // open and close tags with no whitespace.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?><SPB name=\"Root\"></SPB>" , bag.SpbXml());
    }

    [Fact]
    public void SetSpbXmlRepairsAnInvalidBagNameAndMarksTheBagDirty() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.AddIntegerProperty("" , "Old" , 1);
        // Names that are invalid with the '.' delimiter are repaired by replacing the offending
        // characters with '_', as in "a.b" to "a_b". Unlike a clean load, the repair marks the
        // bag, the section and the property dirty, and the earlier property Old is gone.
        bag.SetSpbXml("<SPB name=\"a.b\"><SPB name=\"c/d\"></SPB><NTP_INT name=\"x.y\" value=\"1\" /></SPB>");
        Assert.Equal("a_b" , bag.Name);
        Assert.True(bag.IsDirty());
        Assert.True(bag.IsSectionDirty("" , "c_d"));
        Assert.True(bag.IsPropertyDirty("" , "x_y"));
        Assert.False(bag.IsProperty("" , "Old"));
    }

    [Fact]
    public void SetSpbXmlAsSectionAddsOrMergesOnlyWhenAllowed() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        // The root SPB name of the string becomes the name of the new section under path "".
        bag.SetSpbXmlAsSection("" , "<SPB name=\"Net\"><NTP_INT name=\"Port\" value=\"1\" /></SPB>");
        Assert.Equal(1 , bag.IntegerPropertyValue("Net" , "Port"));
        // Adding "Net" again throws by default and with both flags false, and an empty string
        // throws as well.
        Assert.Throws<ArgumentException>(() => bag.SetSpbXmlAsSection("" , "<SPB name=\"Net\"></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXmlAsSection("" , "<SPB name=\"Net\"></SPB>" , false , false));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXmlAsSection("" , ""));
        // With merge set, "net" merges into the existing "Net" regardless of case. Host is added,
        // but Port keeps 1 because the overwrite flag is false; with it true, Port becomes 3.
        bag.SetSpbXmlAsSection("" , "<SPB name=\"net\"><NTP_INT name=\"Port\" value=\"2\" /><NTP_TXT name=\"Host\" value=\"h\" /></SPB>" , true , false);
        Assert.Equal(1 , bag.IntegerPropertyValue("Net" , "Port"));
        Assert.Equal("h" , bag.TextPropertyValue("Net" , "Host"));
        bag.SetSpbXmlAsSection("" , "<SPB name=\"Net\"><NTP_INT name=\"Port\" value=\"3\" /></SPB>" , true , true);
        Assert.Equal(3 , bag.IntegerPropertyValue("Net" , "Port"));
    }

    [Fact]
    public void SectionAndPropertyXmlAreReadBackElsewhere() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        StructuredPropertyBag   other = new StructuredPropertyBag("Other");
        bag.CreatePath("Net");
        bag.AddIntegerProperty("Net" , "Port" , 8080);
        // Section and property XML fragments carry no declaration and no whitespace.
        Assert.Equal("<SPB name=\"Net\"><NTP_INT name=\"Port\" value=\"8080\" /></SPB>" , bag.SectionAsSpbXml("" , "Net"));
        string                  propertyXml = bag.PropertyAsSpbXml("Net" , "Port");
        Assert.Equal("<NTP_INT name=\"Port\" value=\"8080\" />" , propertyXml);
        // Adding the fragment to another bag counts as a change and marks that bag dirty.
        other.SetSpbXmlAsProperty("" , propertyXml);
        Assert.Equal(8080 , other.IntegerPropertyValue("" , "Port"));
        Assert.True(other.IsDirty());
        // A null binary value is written as an empty value attribute.
        bag.AddBinaryProperty("Net" , "Nul" , null);
        Assert.Equal("<NTP_BIN name=\"Nul\" value=\"\" />" , bag.PropertyAsSpbXml("Net" , "Nul"));
        // Adding the same property again throws, and an SPB section element is not accepted as a
        // property.
        Assert.Throws<ArgumentException>(() => other.SetSpbXmlAsProperty("" , propertyXml));
        Assert.Throws<ArgumentException>(() => other.SetSpbXmlAsProperty("" , "<SPB name=\"x\"></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SectionAsSpbXml("" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.PropertyAsSpbXml("Net" , "Missing"));
    }

    [Fact]
    public void MalformedSpbXmlThrows() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        // An unclosed element fails in the XML parser as XmlException. A missing name, a property
        // element with content, an empty integer value and case-insensitively duplicate properties
        // or sections throw ArgumentException. A value that does not parse as integer or binary
        // throws FormatException.
        Assert.Throws<XmlException>(() => bag.SetSpbXml("<SPB name=\"a\"><SPB name=\"b\"></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXml("<SPB></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXml("<SPB name=\"a\"><SPB></SPB></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXml("<SPB name=\"a\"><NTP_INT name=\"P\" value=\"1\"></NTP_INT></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXml("<SPB name=\"a\"><NTP_INT name=\"P\" value=\"\" /></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXml("<SPB name=\"a\"><NTP_TXT name=\"P\" value=\"\" /><NTP_INT name=\"p\" value=\"1\" /></SPB>"));
        Assert.Throws<ArgumentException>(() => bag.SetSpbXml("<SPB name=\"a\"><SPB name=\"s\"></SPB><SPB name=\"S\"></SPB></SPB>"));
        Assert.Throws<FormatException>(() => bag.SetSpbXml("<SPB name=\"a\"><NTP_INT name=\"P\" value=\"x\" /></SPB>"));
        Assert.Throws<FormatException>(() => bag.SetSpbXml("<SPB name=\"a\"><NTP_BIN name=\"P\" value=\"%\" /></SPB>"));
    }

    // SPB XML files

    [Fact]
    public void SpbXmlFileRoundTripsAllFiveTypes() {
        // The temporary file is deleted in the finally block even when an assertion fails.
        string                  fileName = Path.GetTempFileName();
        try {
            StructuredPropertyBag   bag = new StructuredPropertyBag("Settings" , true , true);
            StructuredPropertyBag   loaded = new StructuredPropertyBag();
            bag.CreatePath("Net.Http");
            bag.AddBooleanProperty("Net.Http" , "Enabled" , true);
            // Values chosen as edge cases: a negative integer, 0.1 (which binary floating point
            // cannot hold exactly, so it must round-trip exactly), bytes 0 and 255, and an '&'
            // that needs escaping.
            bag.AddIntegerProperty("Net.Http" , "Port" , -8080);
            bag.AddFloatingPointProperty("Net.Http" , "Timeout" , 0.1);
            bag.AddBinaryProperty("Net.Http" , "Key" , new byte[] {0 , 255 , 7});
            bag.AddTextProperty("Net.Http" , "Host" , "a & b");
            bag.SaveToSpbXmlFile(fileName);
            loaded.LoadFromSpbXmlFile(fileName);
            Assert.Equal("Settings" , loaded.Name);
            Assert.True(loaded.BooleanPropertyValue("Net.Http" , "Enabled"));
            Assert.Equal(-8080 , loaded.IntegerPropertyValue("Net.Http" , "Port"));
            Assert.Equal(0.1 , loaded.FloatingPointPropertyValue("Net.Http" , "Timeout"));
            Assert.Equal(new byte[] {0 , 255 , 7} , loaded.BinaryPropertyValue("Net.Http" , "Key"));
            Assert.Equal("a & b" , loaded.TextPropertyValue("Net.Http" , "Host"));
            Assert.False(loaded.IsDirty());
            Assert.True(loaded.Equals(bag));
        } finally {
            File.Delete(fileName);
        }
    }

    // Copies

    [Fact]
    public void ClonesAndContentCopiesAreEqualButIndependent() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        StructuredPropertyBag   target = new StructuredPropertyBag("Target");
        bag.CreatePath("a");
        bag.AddIntegerProperty("a" , "P" , 1);
        // The clone equals the original but starts clean, and changing it leaves the original at
        // 1, so it shares no state with the original.
        StructuredPropertyBag   clone = (StructuredPropertyBag) bag.Clone();
        Assert.True(clone.Equals(bag));
        Assert.True(bag.ContentAsStructuredPropertyBag().Equals(bag));
        Assert.False(clone.IsDirty());
        clone.SetIntegerPropertyValue("a" , "P" , 2);
        Assert.False(clone.Equals(bag));
        Assert.Equal(1 , bag.IntegerPropertyValue("a" , "P"));
        target.AddTextProperty("" , "Old" , "x");
        // SetStructuredPropertyBagAsContent replaces Target's content and even its name with those
        // of Root, dropping the old property. The next line shows that Equals ignores the case of
        // the bag name.
        target.SetStructuredPropertyBagAsContent(bag);
        Assert.True(target.Equals(bag));
        Assert.Equal("Root" , target.Name);
        Assert.False(target.IsProperty("" , "Old"));
        Assert.True(new StructuredPropertyBag("root").Equals(new StructuredPropertyBag("ROOT")));
        Assert.Throws<ArgumentException>(() => target.SetStructuredPropertyBagAsContent(null));
    }

    [Fact]
    public void SectionCopiesAreDetachedWhileReferencesAreLive() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("a");
        bag.AddIntegerProperty("a" , "P" , 1);
        bag.SetIsDirty(false);
        // SectionAsStructuredPropertyBag returns a detached copy: writing 5 into it changes
        // neither the value nor the dirty state of the bag.
        StructuredPropertyBag   copy = bag.SectionAsStructuredPropertyBag("" , "a");
        copy.SetIntegerPropertyValue("" , "P" , 5);
        Assert.Equal(1 , bag.IntegerPropertyValue("a" , "P"));
        Assert.False(bag.IsDirty());
        // StructuredPropertyBagByReference returns the live section, so writing 7 through it shows
        // in the bag and makes the bag dirty.
        StructuredPropertyBag   live = bag.StructuredPropertyBagByReference("a");
        live.SetIntegerPropertyValue("" , "P" , 7);
        Assert.Equal(7 , bag.IntegerPropertyValue("a" , "P"));
        Assert.True(bag.IsDirty());
        Assert.Throws<ArgumentException>(() => bag.SectionAsStructuredPropertyBag("" , "Missing"));
        Assert.Throws<ArgumentException>(() => bag.StructuredPropertyBagByReference("Missing"));
    }

    [Fact]
    public void SetStructuredPropertyBagAsSectionAddsACopyOrMerges() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        StructuredPropertyBag   section = new StructuredPropertyBag("Net");
        section.AddIntegerProperty("" , "Port" , 1);
        // The bag is added as a section named after its own Name. The later change to the source
        // does not reach it, so a copy was added.
        bag.SetStructuredPropertyBagAsSection("" , section);
        section.SetIntegerPropertyValue("" , "Port" , 2);
        Assert.Equal(1 , bag.IntegerPropertyValue("Net" , "Port"));
        Assert.Throws<ArgumentException>(() => bag.SetStructuredPropertyBagAsSection("" , section));
        Assert.Throws<ArgumentException>(() => bag.SetStructuredPropertyBagAsSection("" , section , false , false));
        section.AddTextProperty("" , "Host" , "h");
        // With merge set, Host is added and Port keeps 1; with overwrite also set, Port takes the
        // source value 2.
        bag.SetStructuredPropertyBagAsSection("" , section , true , false);
        Assert.Equal(1 , bag.IntegerPropertyValue("Net" , "Port"));
        Assert.Equal("h" , bag.TextPropertyValue("Net" , "Host"));
        bag.SetStructuredPropertyBagAsSection("" , section , true , true);
        Assert.Equal(2 , bag.IntegerPropertyValue("Net" , "Port"));
        section.CreatePath("A.B.C");
        // After the target switches to '/', the merged nested sections A.B.C are reachable as
        // "Net/A/B/C", so merged sections follow the target's delimiter.
        bag.PathDelimiter = '/';
        bag.SetStructuredPropertyBagAsSection("" , section , true , false);
        Assert.True(bag.IsPath("Net/A/B/C"));
    }

    // Size estimates

    [Fact]
    public void SizeEstimatesFollowTheDocumentedFormulas() {
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        bag.CreatePath("Net");
        bag.AddIntegerProperty("Net" , "Port" , 1);
        bag.AddBooleanProperty("Net" , "On" , true);
        bag.AddFloatingPointProperty("Net" , "F" , 1.0);
        bag.AddBinaryProperty("Net" , "Bin" , new byte[] {1 , 2 , 3});
        bag.AddBinaryProperty("Net" , "Nul" , null);
        bag.AddTextProperty("Net" , "T" , "abc");
        // The expected byte counts differ by type and by name and value length. The section total
        // is 6 plus the sum of its property sizes, and the bag adds 8 over its only section.
        Assert.Equal(32 , bag.SizeOfProperty("Net" , "Port"));
        Assert.Equal(28 , bag.SizeOfProperty("Net" , "On"));
        Assert.Equal(30 , bag.SizeOfProperty("Net" , "F"));
        Assert.Equal(45 , bag.SizeOfProperty("Net" , "Bin"));
        Assert.Equal(26 , bag.SizeOfProperty("Net" , "Nul"));
        Assert.Equal(44 , bag.SizeOfProperty("Net" , "T"));
        Assert.Equal(6 + 32 + 28 + 30 + 45 + 26 + 44 , bag.SizeOfSection("" , "Net"));
        Assert.Equal(8 + bag.SizeOfSection("" , "Net") , bag.Size());
        Assert.Throws<ArgumentException>(() => bag.SizeOfProperty("Net" , "Missing"));
    }

    // The path cache

    private static string LookupsAfterChanges() {
        // Records IsPath after each structural change, so a stale cached path would alter the
        // string. Traced: a.b.c exists (True); after emptying a, a.b.c is gone (False) while a
        // stays (True); after removing b, a.b is gone (False); after renaming a to x, a.b is False
        // and x.b is True; after RemoveAllContent, x.b is False.
        StructuredPropertyBag   bag = new StructuredPropertyBag("Root");
        string                  answers = String.Empty;
        bag.CreatePath("a.b.c");
        answers += bag.IsPath("a.b.c") + " ";
        bag.RemoveAllSectionContent("" , "a");
        answers += bag.IsPath("a.b.c") + " " + bag.IsPath("a") + " ";
        bag.CreatePath("a.b");
        bag.RemoveSection("a" , "b");
        answers += bag.IsPath("a.b") + " ";
        bag.CreatePath("a.b");
        bag.RenameSection("" , "a" , "x");
        answers += bag.IsPath("a.b") + " " + bag.IsPath("x.b") + " ";
        bag.RemoveAllContent();
        answers += bag.IsPath("x.b");
        return answers;
    }

    [Fact]
    public void LookupsGiveTheSameAnswersWithAndWithoutTheCache() {
        string                  expected = "True False True False False True False";
        try {
            // The same sequence must give the same answers with the cache on and off; the finally
            // block leaves CacheEnabled true for the tests that follow.
            StructuredPropertyBag.CacheEnabled = true;
            Assert.Equal(expected , LookupsAfterChanges());
            StructuredPropertyBag.CacheEnabled = false;
            Assert.Equal(expected , LookupsAfterChanges());
        } finally {
            StructuredPropertyBag.CacheEnabled = true;
        }
    }
}
}
