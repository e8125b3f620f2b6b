/*
 * Keeps a tree of named sections that hold typed properties (boolean, integer, double, byte array,
 * text), addressed by delimiter-separated paths, with dirty tracking, wildcard queries, deep
 * copies, merging and XML storage. Paths resolve through ContainedStructuredPropertyBag, which
 * walks case-insensitive section dictionaries and caches each bag's last resolved path; the
 * calling method then works on the two dictionaries of the bag it found. A change sets either a
 * property's own flag or a bag's direct flag, and IsDirty gathers both recursively.
 * InternalGetSpbXml and EncodeProperty write nested SPB elements, and InternalSetSpbXml and the
 * DecodeAndInsert methods read them back.
 */
using System;
using System.Xml;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using System.Collections;
using System.Globalization;
using System.Diagnostics;

namespace Taldanor {
/* StructuredPropertyBagClassDeclaration  starts here  *******************************************************************/
    
public class StructuredPropertyBag : ICloneable {
    /// <summary>
    /// The property kinds offered to callers. Each value pairs with exactly one private property
    /// class and one XML element name. InternalGetSpbXml walks these values in declaration order
    /// when it writes formatted output, so reordering them changes the order of the property groups
    /// in saved files.
    /// </summary>
    public enum PropertyTypeEnu {
        BooleanPropertyType,
        IntegerPropertyType,
        FloatingPointPropertyType,
        BinaryPropertyType,
        TextPropertyType
    }
    /// <summary>
    /// Base of every stored property. It holds the name with its original casing and a per-property
    /// dirty flag. Two properties are equal only when their runtime types match and their names
    /// match ordinally, with case; the dirty flag never takes part in equality or hashing.
    /// </summary>
    private class BaseProperty : ICloneable {
        /// <summary>
        /// Kept equal to the key the property is stored under in propertyHashtable; RenameProperty
        /// updates both together. Dictionary lookups ignore case, but this field keeps the spelling
        /// used when writing XML and building path names.
        /// </summary>
        public string       name = String.Empty;
        /// <summary>
        /// Set by a value setter only when the value really changes, by RenameProperty, and by the
        /// XML decoders when the name had to be sanitized. The owning bag's SetIsDirty(false)
        /// clears it.
        /// </summary>
        public bool         dirty = false;
        public BaseProperty(string name) {
            this.name = name;
        }
        /// <summary>
        /// The copy is built fresh through the constructor, so it starts with dirty false whatever
        /// the source's flag was. Each subclass overrides this to carry its value across as well.
        /// </summary>
        virtual public object Clone() {
            return new BaseProperty(name);
        }
        /// <summary>
        /// The exact runtime type check keeps a BooleanProperty from equalling an IntegerProperty
        /// that has the same name. Subclasses call this first and then compare their values.
        /// </summary>
        public override bool Equals(object obj) {
            if(System.Object.ReferenceEquals(this, obj)) {
                return true;
            }
            if(obj == null) {
                return false;
            }
            if(GetType() != obj.GetType()) {
                return false;
            }
            BaseProperty other = (BaseProperty) obj;
            if(name != other.name) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Hashes the name alone. Equal objects always share a name, so this agrees with Equals in
        /// every subclass, which all reuse it.
        /// </summary>
        public override int GetHashCode() {
            if(name != null) {
                return name.GetHashCode();
            } else {
                return base.GetHashCode();
            }
        }
        /// <summary>
        /// A rough memory estimate, not an exact byte count. For the name "Port": 4*2 + 4 + 16 =
        /// 28. Subclasses add their value's share to this figure. A null name gives 1.
        /// </summary>
        virtual public long Size() {
            if(name != null) {
                return name.Length*2 + 4 + 16;
            } else {
                return 1;
            }
        }
    }
    /// <summary>
    /// Holds a bool value; the default constructor leaves it false.
    /// </summary>
    private class BooleanProperty : BaseProperty {
        public bool         propertyValue = false;
        public BooleanProperty(string name) : base(name) {
        }
        public BooleanProperty(string name, bool propertyValue) : base(name) {
            this.propertyValue = propertyValue;
        }
        /// <summary>
        /// Copies the name and value into a new property whose dirty flag starts false.
        /// </summary>
        override public object Clone() {
            return new BooleanProperty(name, propertyValue);
        }
        /// <summary>
        /// Once base.Equals returns true, obj is non-null and has this exact runtime type with the
        /// same name, so the cast below cannot fail.
        /// </summary>
        public override bool Equals(object obj) {
            if(System.Object.ReferenceEquals(this, obj)) {
                return true;
            }
            if(!base.Equals(obj)) {
                return false;
            }
            if(GetType() != obj.GetType()) {
                return false;
            }
            BooleanProperty other = (BooleanProperty) obj;
            if(propertyValue != other.propertyValue) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Stays name-only, so properties with the same name but different values collide in
        /// hashing; Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode();
        }
        /// <summary>
        /// Adds 4 to the base estimate: a boolean named "Port" gives 28 + 4 = 32.
        /// </summary>
        override public long Size() {
            return base.Size() + 4;
        }
    }
    /// <summary>
    /// Holds an int value; the default constructor leaves it 0.
    /// </summary>
    private class IntegerProperty : BaseProperty {
        public int          propertyValue = 0;
        public IntegerProperty(string name) : base(name) {
        }
        public IntegerProperty(string name, int propertyValue) : base(name) {
            this.propertyValue = propertyValue;
        }
        /// <summary>
        /// The copy starts clean, like every property clone.
        /// </summary>
        override public object Clone() {
            return new IntegerProperty(name, propertyValue);
        }
        public override bool Equals(object obj) {
            if(System.Object.ReferenceEquals(this, obj)) {
                return true;
            }
            if(!base.Equals(obj)) {
                return false;
            }
            if(GetType() != obj.GetType()) {
                return false;
            }
            IntegerProperty other = (IntegerProperty) obj;
            // A plain int comparison: 5 and 5 are equal regardless of how either value was set or
            // read back from XML.
            if(propertyValue != other.propertyValue) {
                return false;
            }
            return true;
        }
        public override int GetHashCode() {
            return base.GetHashCode();
        }
        /// <summary>
        /// The same 4-unit increment as a boolean: an integer named "Port" gives 32.
        /// </summary>
        override public long Size() {
            return base.Size() + 4;
        }
    }
    /// <summary>
    /// Holds a double value; the default constructor leaves it 0.0.
    /// </summary>
    private class FloatingPointProperty : BaseProperty {
        public double       propertyValue = 0.0;
        public FloatingPointProperty(string name) : base(name) {
        }
        public FloatingPointProperty(string name, double propertyValue) : base(name) {
            this.propertyValue = propertyValue;
        }
        override public object Clone() {
            return new FloatingPointProperty(name, propertyValue);
        }
        public override bool Equals(object obj) {
            if(System.Object.ReferenceEquals(this, obj)) {
                return true;
            }
            if(!base.Equals(obj)) {
                return false;
            }
            if(GetType() != obj.GetType()) {
                return false;
            }
            FloatingPointProperty other = (FloatingPointProperty) obj;
            // Uses the IEEE double comparison: two NaN values compare unequal, while 0.0 and -0.0
            // compare equal.
            if(propertyValue != other.propertyValue) {
                return false;
            }
            return true;
        }
        public override int GetHashCode() {
            return base.GetHashCode();
        }
        /// <summary>
        /// Adds 8: a double named "Rate" gives 28 + 8 = 36.
        /// </summary>
        override public long Size() {
            return base.Size() + 8;
        }
    }
    /// <summary>
    /// Holds a byte array, which may be null. Add and set store the caller's array reference
    /// directly.
    /// </summary>
    private class BinaryProperty : BaseProperty {
        public byte[]       propertyValue = null;
        public BinaryProperty(string name) : base(name) {
        }
        public BinaryProperty(string name, byte[] propertyValue) : base(name) {
            this.propertyValue = propertyValue;
        }
        /// <summary>
        /// Copies the array so the clone and the original never share bytes. A null array stays
        /// null in the copy.
        /// </summary>
        override public object Clone() {
            if(propertyValue != null) {
                return new BinaryProperty(name , (byte[]) propertyValue.Clone());
            } else {
                return new BinaryProperty(name, propertyValue);
            }
        }
        /// <summary>
        /// The next check compares array contents, so two distinct arrays with the same bytes are
        /// equal, and two null arrays are equal as well.
        /// </summary>
        public override bool Equals(object obj) {
            if(System.Object.ReferenceEquals(this, obj)) {
                return true;
            }
            if(!base.Equals(obj)) {
                return false;
            }
            if(GetType() != obj.GetType()) {
                return false;
            }
            BinaryProperty other = (BinaryProperty) obj;
            // Arrays are compared by content, so a value read back from XML equals the original.
            if(StructuralComparisons.StructuralEqualityComparer.Equals(propertyValue , other.propertyValue) == false) {
                return false;
            }
            return true;
        }
        public override int GetHashCode() {
            return base.GetHashCode();
        }
        override public long Size() {
            // The array's length is added on top of a fixed 16. For the name "Data" with 10 bytes:
            // 28 + 16 + 10 = 54. A null array counts only the base estimate.
            if(propertyValue != null) {
                return base.Size() + 16 + propertyValue.Length;
            } else {
                return base.Size();
            }
        }
    }
    /// <summary>
    /// Holds a string value, which may be null. A null value is kept as given.
    /// </summary>
    private class TextProperty : BaseProperty {
        public string       propertyValue = null;
        public TextProperty(string name) : base(name) {
        }
        public TextProperty(string name, string propertyValue) : base(name) {
            this.propertyValue = propertyValue;
        }
        override public object Clone() {
            // Strings cannot be changed in place, so sharing the same string reference between the
            // original and the copy is enough.
            return new TextProperty(name, propertyValue);
        }
        public override bool Equals(object obj) {
            if(System.Object.ReferenceEquals(this, obj)) {
                return true;
            }
            if(!base.Equals(obj)) {
                return false;
            }
            if(GetType() != obj.GetType()) {
                return false;
            }
            TextProperty other = (TextProperty) obj;
            // String != compares contents ordinally and with case: "abc" and "ABC" differ, two
            // nulls are equal, and null differs from "".
            if(propertyValue != other.propertyValue) {
                return false;
            }
            return true;
        }
        public override int GetHashCode() {
            return base.GetHashCode();
        }
        override public long Size() {
            // Counts two units per character: for the name "Note" holding "hello", 28 + 16 + 5*2 =
            // 54.
            if(propertyValue != null) {
                return base.Size() + 16 + (propertyValue.Length*2);
            } else {
                return base.Size();
            }
        }
    }
    
    /// <summary>
    /// Replaces every delimiter character in MakeValidName, so "a.b" becomes "a_b". It also forms
    /// the initial bag name "_".
    /// </summary>
    private const char              ConstInvalidCharReplacementChar = '_';
    /// <summary>
    /// Passed to both HybridDictionary instances and to the name comparisons, so "Port" and "PORT"
    /// address the same section or property everywhere.
    /// </summary>
    private const Boolean           ConstIgnoreCase = true;
    /// <summary>
    /// The XML element names, one for each property kind. EncodeProperty writes them, while
    /// InternalSetSpbXml and SetSpbXmlAsProperty dispatch on them with an ordinal, case-sensitive
    /// match. Changing one stops earlier saved XML from loading that kind.
    /// </summary>
    private const string            ConstBooleanPropertyTypeElementStr          = "NTP_BOOL";
    private const string            ConstIntegerPropertyTypeElementStr          = "NTP_INT";
    private const string            ConstFloatingPointPropertyTypeElementStr    = "NTP_FP";
    private const string            ConstBinaryPropertyTypeElementStr           = "NTP_BIN";
    private const string            ConstTextPropertyTypeElementStr             = "NTP_TXT";
    /// <summary>
    /// Element name used for the root bag and for every nested section alike; its name attribute
    /// carries the bag's Name.
    /// </summary>
    private const string            ConstStructuredPropertyBagElementStr        = "SPB";
    /// <summary>
    /// Both attribute names are looked up by name when reading, so their order in the XML does not
    /// matter.
    /// </summary>
    private const string            ConstNameAttributeNameStr                   = "name";
    private const string            ConstValueAttributeNameStr                  = "value";
    /// <summary>
    /// Starting value for the static cache switch shared by all instances.
    /// </summary>
    private const bool              ConstDefaultCacheEnabled = true;
    /// <summary>
    /// This instance's delimiter for splitting paths and for joining the path names that the
    /// All...PathNames methods return. The PathDelimiter setter pushes a change down to every
    /// sub-bag.
    /// </summary>
    private char                    internalPathDelimiter = '.';
    /// <summary>
    /// Records a change to this bag itself: its name, or adding or removing its sections and
    /// properties. Property value changes set the property's own flag instead; IsDirty combines
    /// both.
    /// </summary>
    private bool                    isDirectlyDirty = false;
    /// <summary>
    /// Direct sub-sections keyed by their Name with case ignored. RenameSection keeps each key
    /// equal to its bag's Name. Unformatted XML output follows this dictionary's enumeration order.
    /// </summary>
    private HybridDictionary        structuredPropertyBagHashtable = new HybridDictionary(ConstIgnoreCase);
    /// <summary>
    /// Direct properties keyed by name with case ignored; each value is a BaseProperty subclass.
    /// </summary>
    private HybridDictionary        propertyHashtable = new HybridDictionary(ConstIgnoreCase);
    /// <summary>
    /// Starts as "_", a single replacement character. The constructors overwrite it through the
    /// Name setter.
    /// </summary>
    private string                  internalName  = new string(ConstInvalidCharReplacementChar, 1);
    /// <summary>
    /// When true, cachedPath and cachedStructuredPropertyBag hold the last path this instance
    /// resolved and the bag it led to. InvalidateCache clears only this flag.
    /// </summary>
    private bool                    validCache = false;
    /// <summary>
    /// Compared case-insensitively against incoming paths, in the same way the dictionaries match
    /// keys.
    /// </summary>
    private string                  cachedPath = String.Empty;
    /// <summary>
    /// The bag the cached path led to; it may be this instance itself for the empty path.
    /// </summary>
    private StructuredPropertyBag   cachedStructuredPropertyBag = null;
    /// <summary>
    /// Read from the writer's Formatting in InternalGetSpbXml: indented output sorts sections and
    /// groups properties, while plain output uses dictionary order.
    /// </summary>
    private bool                    internalGenerateFormattedSpbXml = false;
    /// <summary>
    /// When set, the writers wrap the output in an XML declaration through WriteStartDocument and
    /// WriteEndDocument.
    /// </summary>
    private bool                    internalGenerateSpbXmlHeader    = false;
    
    /// <summary>
    /// '*' stands for any run of characters, including an empty one; '?' stands for exactly one
    /// character.
    /// </summary>
    private static readonly char[]  internalWildCardChars = new char[] {'*' , '?'};
    /// <summary>
    /// In default mode these characters are the ones allowed as path delimiters, and IsValidName
    /// bars them from names.
    /// </summary>
    private static readonly char[]  DefaultValidPathDelimiterChars = new char[] {'.' , '/', '\\'};
    /// <summary>
    /// In backwards-compatible mode only '.' counts, so names may then contain '/' and '\\'.
    /// </summary>
    private static readonly char[]  BackwardsCompatibleValidPathDelimiterChars = new char[] {'.'};
    /// <summary>
    /// Static and shared by every instance. Flipping it changes, from then on, what IsValidName,
    /// MakeValidName and the PathDelimiter setter accept, including for bags that were built
    /// earlier.
    /// </summary>
    private static bool             internalBackwardsCompatibleValidPathDelimiterCharsEnabled = false;
    /// <summary>
    /// Static. When false, ContainedStructuredPropertyBag skips the cache lookup but still records
    /// each resolved path.
    /// </summary>
    private static bool             internalCacheEnabled = ConstDefaultCacheEnabled;
    
/* StructuredPropertyBagClassDeclaration  ends here    *******************************************************************/


/* General StructuredPropertyBag functions  starts here *******************************************************************/
    
    public static char[] WildCardChars {
        // Returns the same static array that WildCardMatch itself scans for wildcard characters.
        get {
            return internalWildCardChars;
        }
    }
    
    /// <summary>
    /// Matches all of str against the pattern, left to right. A literal that follows a '*' is
    /// placed by trying each later start position and matching the rest recursively, using the
    /// first one that fits. Worked case: "file.TXT" against "*.txt" with ignoreCase gives true.
    /// </summary>
    public static bool WildCardMatch(string str, string wildCardPattern, bool ignoreCase) {
        int                     strLength;
        int                     patternLength;
        string                  strInternal      = null;
        string                  patternInternal  = null;
        string                  subPattern;
        int                     restOfStrStartIndex;
        int                     patternIndex;
        int                     strIndex;
        bool                    waitingForStarMatch;
        // An empty pattern or an empty string never matches, so even "*" against "" returns false.
        if(wildCardPattern.Length == 0) {
            return false;
        }
        if(str.Length == 0) {
            return false;
        }
        // A string that itself contains '*' or '?' never matches, even a pattern identical to it.
        // Sections and properties whose names hold these characters are therefore never found by
        // wildcard queries.
        if(str.IndexOfAny(internalWildCardChars) >= 0) {
            return false;
        }
        // Without wildcards this is a plain invariant-culture comparison: "Port" against "PORT"
        // gives true when ignoreCase is set and false otherwise.
        if(wildCardPattern.IndexOfAny(internalWildCardChars) < 0) {
            if(String.Compare(str, wildCardPattern, ignoreCase, CultureInfo.InvariantCulture) == 0) {
                return true;
            } else {
                return false;
            }
        }
        // Both strings are uppercased once with the invariant culture, so the
        // character-by-character comparisons below respect ignoreCase without any further casing.
        if(ignoreCase == true) {
            patternInternal  = wildCardPattern.ToUpper(CultureInfo.InvariantCulture);
            strInternal      = str.ToUpper(CultureInfo.InvariantCulture);
        } else {
            patternInternal  = wildCardPattern;
            strInternal      = str;
        }
        patternLength = patternInternal.Length;
        strLength     = strInternal.Length;
        patternIndex  = 0;
        strIndex      = 0;
        // Set after a '*' and kept until the next literal decides where the '*' run ends. While it
        // is set, the literal is searched for rather than compared at a fixed position.
        waitingForStarMatch = false;
        while(patternLength > patternIndex) {
            if(patternInternal[patternIndex] == '*') {
                // A '*' consumes nothing from the string; a run of several stars behaves like one.
                patternIndex++;
                if(patternIndex >= patternLength) {
                    return true;            // A trailing "*" also matches an empty rest
                }
                // From here on, the '*' may absorb any number of characters before the next
                // literal.
                waitingForStarMatch = true;
            } else if(patternInternal[patternIndex] == '?') {
                // A '?' consumes exactly one character of the string without comparing it.
                patternIndex++;
                strIndex++;
                // When the pattern ends on a '?', it matches if the string is used up, or if an
                // earlier '*' can absorb the rest: "*?" against "abc" is true, while "a?" against
                // "abc" is false.
                if(patternIndex >= patternLength) {
                    if(strIndex >= strLength) {
                        return true;
                    } else if(waitingForStarMatch == true) {
                        return true;
                    }
                    return false;
                }
                // As below: with the string used up, only '*' may be left in the pattern.
                if(strIndex >= strLength) {
                    // Worked case: "a?**" against "ab" trims to "A?", whose length 2 <= 2, so the
                    // result is true; "a??" against "ab" gives 3 <= 2, so false.
                    return patternInternal.TrimEnd('*').Length <= patternIndex;
                }
            } else {
                // The sub-pattern starts at this literal and is tried against each suffix of the
                // string from strIndex on. For "*.TXT" against "FILE.TXT", the suffixes
                // "FILE.TXT", "ILE.TXT", "LE.TXT" and "E.TXT" fail, and ".TXT" matches at index 4.
                if(waitingForStarMatch == true) {
                    subPattern        = patternInternal.Substring(patternIndex);
                    restOfStrStartIndex   = strIndex;
                    // The recursive call receives strings that are already uppercased, so its own
                    // uppercasing changes nothing.
                    while(WildCardMatch(strInternal.Substring(restOfStrStartIndex), subPattern, ignoreCase) == false) {
                        strIndex++;
                        // Running off the end of the string without a matching suffix means no
                        // position works for this literal.
                        if(strIndex >= strLength) {
                            return false;
                        }
                        restOfStrStartIndex   = strIndex;
                    }
                    // The match found fixes the literal at strIndex; the loop then counts it as
                    // matched and walks the remaining pattern again from here.
                    waitingForStarMatch   = false;
                } else if(patternInternal[patternIndex] != strInternal[strIndex]) {
                    return false;
                }
                patternIndex++;
                strIndex++;
                // When the pattern is used up, only a fully consumed string counts: "?b" against
                // "abc" ends with 'c' left over and gives false.
                if(patternIndex >= patternLength) {
                    if(strIndex >= strLength) {
                        return true;
                    }
                    return false;
                }
                // When the string is used up, only '*' may remain in the pattern: "ab*" against
                // "ab" is true, while "ab?" against "ab" is false.
                if(strIndex >= strLength) {
                    while(patternIndex < patternLength) {
                        if(patternInternal[patternIndex] != '*') {
                            return false;
                        }
                        patternIndex++;
                    }
                    return true;
                }
            }
        }
        throw new InvalidOperationException("WildCardMatch  Internal Error");
    }
    
    /// <summary>
    /// A static switch between the two delimiter sets. A name that was valid under the old set
    /// stays stored after switching, even if the new set would reject it.
    /// </summary>
    public static bool BackwardsCompatibleValidPathDelimiterCharsEnabled {
        get {
            return internalBackwardsCompatibleValidPathDelimiterCharsEnabled;
        }
        set {
            internalBackwardsCompatibleValidPathDelimiterCharsEnabled = value;
        }
    }
    /// <summary>
    /// Chooses the array on every read, so a change to the static switch takes effect immediately
    /// for all instances.
    /// </summary>
    public static char[] ValidPathDelimiterChars {
        get {
            if(internalBackwardsCompatibleValidPathDelimiterCharsEnabled == true) {
                return BackwardsCompatibleValidPathDelimiterChars;
            } else {
                return DefaultValidPathDelimiterChars;
            }
        }
    }

    public char PathDelimiter {
        get {
            return internalPathDelimiter;
        }
        // A value outside the current valid set is ignored without an error: ':' leaves the
        // delimiter unchanged, and so does '/' in backwards-compatible mode.
        set {
            if(Array.IndexOf(ValidPathDelimiterChars, value) >= 0) {
                internalPathDelimiter = value;
                StructuredPropertyBag   subStructuredPropertyBag;
                // The value is pushed down recursively, so every bag in the tree splits and joins
                // paths with the same character.
                foreach(DictionaryEntry subBagDictionaryEntry in structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = ((StructuredPropertyBag) subBagDictionaryEntry.Value);
                    subStructuredPropertyBag.PathDelimiter = internalPathDelimiter;
                }
            }
        }
    }
    
    /// <summary>
    /// Cuts a path at its first delimiter. With '.': "a.b.c" gives "a" and "b.c"; "abc" gives "abc"
    /// and ""; "a." gives "a" and "". A leading delimiter, as in ".a", or an empty path gives two
    /// empty parts, writes a trace line and returns false.
    /// </summary>
    public static bool SplitPathFromTop(string path, char pathDelimiter, out string topLevelName, out string remainingPath) {
        if(path.Length > 0) {
            // Only the first delimiter counts, so the remaining part may still contain further
            // delimiters for the next level.
            int seperatorIndex = path.IndexOf(pathDelimiter);
            if(seperatorIndex > 0) {
                topLevelName  = path.Substring(0 , seperatorIndex);
                remainingPath = path.Substring(seperatorIndex + 1);
                return true;
            } else if(seperatorIndex < 0) {
                topLevelName  = path;
                remainingPath = String.Empty;
                return true;
            } else {
                Trace.WriteLine(String.Format("StructuredPropertyBag.SplitPathFromTop  Invalid Path Format: <{0}>" , path));
                topLevelName  = String.Empty;
                remainingPath = String.Empty;
                return false;
            }
        } else {
            Trace.WriteLine(String.Format("StructuredPropertyBag.SplitPathFromTop  Empty Path" , new object[]{}));
            topLevelName  = String.Empty;
            remainingPath = String.Empty;
            return false;
        }
    }

    /// <summary>
    /// Cuts a path at its last delimiter. With '.': "a.b.c" gives "a.b" and "c"; "abc" gives "" and
    /// "abc"; ".a" gives "" and "a". An empty path writes a trace line and returns false.
    /// </summary>
    public static bool SplitPathFromBottom(string path, char pathDelimiter, out string remainingPath, out string bottomLevelName) {
        if(path.Length > 0) {
            int seperatorIndex = path.LastIndexOf(pathDelimiter);
            if(seperatorIndex >= 0) {
                remainingPath     = path.Substring(0 , seperatorIndex);
                bottomLevelName   = path.Substring(seperatorIndex + 1);
                return true;
            } else if(seperatorIndex < 0) {
                remainingPath     = String.Empty;
                bottomLevelName   = path;
                return true;
            } else {
                Trace.WriteLine(String.Format("StructuredPropertyBag.SplitPathFromBottom  Invalid Path Format: <{0}>" , path));
                remainingPath     = String.Empty;
                bottomLevelName   = String.Empty;
                return false;
            }
        } else {
            Trace.WriteLine(String.Format("StructuredPropertyBag.SplitPathFromBottom  Empty Path" , new object[]{}));
            remainingPath     = String.Empty;
            bottomLevelName   = String.Empty;
            return false;
        }
    }
    
    /// <summary>
    /// Static and shared by every instance; turning it off makes every path lookup walk the
    /// dictionaries again.
    /// </summary>
    public static bool CacheEnabled {
        get {
            return internalCacheEnabled;
        }
        set {
            internalCacheEnabled = value;
        }
    }
    
    /// <summary>
    /// A bag's name is one path element, so it must pass IsValidName under the current delimiter
    /// set.
    /// </summary>
    public string Name {
        get {
            return internalName;
        }
        // Each assignment, even of the same name, marks this bag directly dirty, which is why the
        // constructors call SetIsDirty(false) afterwards. Setting Name on a bag stored in a parent
        // does not move its key; RenameSection removes and re-adds it to keep the key and the name
        // in step.
        set {
            if(IsValidName(value) == true) {
                internalName = value;
                isDirectlyDirty = true;
            } else {
                throw new ArgumentException(String.Format("Invalid name <{0}> at Name:<{1}>" , value , Name));
            }
        }
    }
    
    /// <summary>
    /// Read by SaveToSpbXmlFile and SpbXml. AddSection passes it on to new sections, and
    /// SectionAsSpbXml copies the caller's value onto the section before writing it.
    /// </summary>
    public bool GenerateFormattedSpbXml {
        get {
            return internalGenerateFormattedSpbXml;
        }
        set {
            internalGenerateFormattedSpbXml = value;
        }
    }
    
    /// <summary>
    /// Used in the same places as GenerateFormattedSpbXml; controls only whether the XML
    /// declaration is written.
    /// </summary>
    public bool GenerateSpbXmlHeader {
        get {
            return internalGenerateSpbXmlHeader;
        }
        set {
            internalGenerateSpbXmlHeader = value;
        }
    }
    
/* General StructuredPropertyBag functions  ends here   *******************************************************************/



/* ConstructorAndObjectInterface  starts here  ****************************************************************************/
    
    public StructuredPropertyBag() {
        // MakeValidName of an empty string returns "_", so a bag made this way is named "_". The
        // next call undoes the dirty mark that the Name setter leaves.
        Name = MakeValidName(String.Empty);
        SetIsDirty(false);
    }
    /// <summary>
    /// An invalid name, such as one that is empty or contains a delimiter, makes the Name setter
    /// throw ArgumentException.
    /// </summary>
    public StructuredPropertyBag(string name) {
        Name = name;
        SetIsDirty(false);
    }
    public StructuredPropertyBag(string name, bool generateFormattedSpbXml) {
        Name = name;
        GenerateFormattedSpbXml = generateFormattedSpbXml;
        SetIsDirty(false);
    }
    public StructuredPropertyBag(string name, bool generateFormattedSpbXml, bool generateSpbXmlHeader) {
        Name = name;
        GenerateFormattedSpbXml = generateFormattedSpbXml;
        GenerateSpbXmlHeader    = generateSpbXmlHeader;
        SetIsDirty(false);
    }
    /// <summary>
    /// A delimiter outside the current valid set is ignored, and the bag keeps '.'.
    /// </summary>
    public StructuredPropertyBag(string name, bool generateFormattedSpbXml, bool generateSpbXmlHeader, char pathDelimiter) {
        Name = name;
        GenerateFormattedSpbXml = generateFormattedSpbXml;
        GenerateSpbXmlHeader    = generateSpbXmlHeader;
        PathDelimiter = pathDelimiter;
        SetIsDirty(false);
    }
    /// <summary>
    /// A deep copy: the constructor carries over the name, output flags and delimiter, each
    /// property is cloned and each sub-bag is cloned recursively. No dirty flag is carried over, so
    /// the copy reports IsDirty false. Its path cache also starts empty.
    /// </summary>
    public object Clone() {
        StructuredPropertyBag     structuredPropertyBag = new StructuredPropertyBag(Name , GenerateFormattedSpbXml , GenerateSpbXmlHeader , PathDelimiter);
        {
            BaseProperty            baseProperty;
            BaseProperty            baseNewProperty;
            // Property clones start with their dirty flags false, whatever the source held.
            foreach(DictionaryEntry dictionaryEntry in propertyHashtable) {
                baseProperty    = (BaseProperty) dictionaryEntry.Value;
                baseNewProperty = (BaseProperty) baseProperty.Clone();
                // The keys are copied exactly as they are stored, so the casing of the keys
                // matches the source.
                structuredPropertyBag.propertyHashtable.Add(dictionaryEntry.Key , baseNewProperty);
            }
        }
        {
            StructuredPropertyBag   subStructuredPropertyBag;
            StructuredPropertyBag   subStructuredPropertyBagClone;
            // Each sub-bag clone is built by its own Clone, so the whole subtree is copied and
            // nothing is shared with the source.
            foreach(DictionaryEntry dictionaryEntry in structuredPropertyBagHashtable) {
                subStructuredPropertyBag        = (StructuredPropertyBag) dictionaryEntry.Value;
                subStructuredPropertyBagClone   = (StructuredPropertyBag) subStructuredPropertyBag.Clone();
                structuredPropertyBag.structuredPropertyBagHashtable.Add(dictionaryEntry.Key , subStructuredPropertyBagClone);
            }
        }
        return structuredPropertyBag;
    }

    /// <summary>
    /// Compares the name ignoring case, then the counts, then each property and sub-bag under the
    /// same key. Dirty flags, delimiter and output settings are not compared.
    /// </summary>
    public override bool Equals(object obj) {
        if(System.Object.ReferenceEquals(this, obj)) {
            return true;
        }
        if(obj == null) {
            return false;
        }
        if(GetType() != obj.GetType()) {
            return false;
        }
        StructuredPropertyBag   other = (StructuredPropertyBag) obj;
        // Names are compared with the invariant culture ignoring case, in the same way GetHashCode
        // hashes them.
        if(String.Compare(Name , other.Name, ConstIgnoreCase, CultureInfo.InvariantCulture) != 0) {
            return false;
        }
        // With equal counts, finding every key of this bag in the other also proves the reverse,
        // because dictionary keys are unique.
        if(propertyHashtable.Count               != other.propertyHashtable.Count) {
            return false;
        }
        if(structuredPropertyBagHashtable.Count  != other.structuredPropertyBagHashtable.Count) {
            return false;
        }
        {
            BaseProperty            thisBaseProperty;
            BaseProperty            otherBaseProperty;
            foreach(DictionaryEntry thisBaseDictionaryEntry in propertyHashtable) {
                thisBaseProperty   = (BaseProperty) thisBaseDictionaryEntry.Value;
                // The indexer returns null for a missing key, and Equals(null) is false, so a key
                // missing on the other side ends the comparison. Inside, BaseProperty.Equals
                // compares names with case, so "Port" and "PORT" under the same key make the bags
                // unequal.
                otherBaseProperty  = (BaseProperty) other.propertyHashtable[thisBaseDictionaryEntry.Key];
                if(thisBaseProperty.Equals(otherBaseProperty) == false) {
                    return false;
                }
            }
        }
        {
            StructuredPropertyBag   thisStructuredPropertyBag;
            StructuredPropertyBag   otherStructuredPropertyBag;
            foreach(DictionaryEntry thisBagDictionaryEntry in structuredPropertyBagHashtable) {
                thisStructuredPropertyBag   = (StructuredPropertyBag) thisBagDictionaryEntry.Value;
                // Recurses into each pair of sub-bags; a missing sub-bag arrives as null and fails
                // in the same way.
                otherStructuredPropertyBag  = (StructuredPropertyBag) other.structuredPropertyBagHashtable[thisBagDictionaryEntry.Key];
                if(thisStructuredPropertyBag.Equals(otherStructuredPropertyBag) == false) {
                    return false;
                }
            }
        }
        return true;
    }
        
    /// <summary>
    /// Hashes the name the way Equals compares it, so equal bags hash alike.
    /// </summary>
    public override int GetHashCode() {
        return CultureInfo.InvariantCulture.CompareInfo.GetHashCode(Name , CompareOptions.IgnoreCase);
    }

/* ConstructorAndObjectInterface  ends here    ****************************************************************************/



/* StandardStructuredPropertyBagSpecificFunctions  starts here ************************************************************/
    
    public bool IsValidName(string name) {
        // Valid means non-empty and free of every character in the current delimiter set. In
        // default mode "a.b" and "a/b" fail while "a:b" passes; in backwards-compatible mode "a/b"
        // passes. Wildcard characters are not checked, and a null name throws
        // NullReferenceException from the Length read.
        if(name.Length > 0 && name.IndexOfAny(ValidPathDelimiterChars) < 0) {
            return true;
        } else {
            return false;
        }
    }

    /// <summary>
    /// Replaces each delimiter character with '_': in default mode "x.y\\z" becomes "x_y_z". An
    /// empty name becomes "_". The result always passes IsValidName under the same delimiter set.
    /// </summary>
    public string MakeValidName(string name) {
        if(name.Length > 0) {
            string      validName = name;
            foreach(char delimiterChar in ValidPathDelimiterChars) {
                validName = validName.Replace(delimiterChar , ConstInvalidCharReplacementChar);
            }
            return validName;
        } else {
            return  "_";
        }
    }

    /// <summary>
    /// Returns only the bag's name, not its content; SpbXml gives the full text.
    /// </summary>
    public override string ToString() {
        return  Name;
    }
    
    /// <summary>
    /// Replaces this bag's name and content with a deep copy of source, leaving source unchanged.
    /// The copied properties and sections start clean, while this bag is left directly dirty,
    /// because setting Name marks it.
    /// </summary>
    public void SetStructuredPropertyBagAsContent(StructuredPropertyBag source) {
        if(source != null) {
            // Clears first, which also drops this bag's path cache, so no lookup can return a
            // section from the old content.
            RemoveAllContent();
            Name = source.Name;
            {
                BaseProperty            sourceBaseProperty;
                BaseProperty            cloneBaseProperty;
                foreach(DictionaryEntry sourceDictionaryEntry in source.propertyHashtable) {
                    sourceBaseProperty = (BaseProperty) sourceDictionaryEntry.Value;
                    cloneBaseProperty  = (BaseProperty) sourceBaseProperty.Clone();
                    propertyHashtable.Add(sourceDictionaryEntry.Key , cloneBaseProperty);
                }
            }
            {
                StructuredPropertyBag   sourceStructuredPropertyBag;
                StructuredPropertyBag   cloneStructuredPropertyBag;
                foreach(DictionaryEntry sourceDictionaryEntry in source.structuredPropertyBagHashtable) {
                    sourceStructuredPropertyBag = (StructuredPropertyBag) sourceDictionaryEntry.Value;
                    // The source tree may use another delimiter, so each copied section is
                    // switched to this bag's delimiter, recursively.
                    cloneStructuredPropertyBag  = sourceStructuredPropertyBag.ContentAsStructuredPropertyBag();
                    cloneStructuredPropertyBag.PathDelimiter = PathDelimiter;
                    structuredPropertyBagHashtable.Add(sourceDictionaryEntry.Key , cloneStructuredPropertyBag);
                }
            }
        } else {
            // A null source is rejected before anything is cleared, so the bag stays as it was.
            throw new ArgumentException(String.Format("source == null at Name:<{0}>" , Name));
        }
    }

    /// <summary>
    /// The same deep copy as Clone, returned with the bag type instead of object.
    /// </summary>
    public StructuredPropertyBag ContentAsStructuredPropertyBag() {
        return (StructuredPropertyBag) Clone();
    }
    
    /// <summary>
    /// Marks the bag dirty only when something was actually removed; clearing an already empty bag
    /// leaves the flag as it was. The name is kept.
    /// </summary>
    public void RemoveAllContent() {
        if(propertyHashtable.Count > 0) {
            propertyHashtable.Clear();
            isDirectlyDirty = true;
        }
        if(structuredPropertyBagHashtable.Count > 0) {
            structuredPropertyBagHashtable.Clear();
            isDirectlyDirty = true;
        }
        // Always drops this bag's cache, because a cached path could point to a section that has
        // just been removed.
        InvalidateCache();
    }
    
    /// <summary>
    /// Looks only at properties and sections; the name does not count.
    /// </summary>
    public bool IsEmpty() {
        if(propertyHashtable.Count == 0 && structuredPropertyBagHashtable.Count == 0) {
            return true;
        } else {
            return false;
        }
    }
    
    /// <summary>
    /// With false, it clears this bag's flag, every property flag and, recursively, every section
    /// below. With true, it sets only this bag's direct flag and leaves the flags below untouched.
    /// </summary>
    public void SetIsDirty(bool isDirty) {
        if(isDirty == false) {
            {
                BaseProperty subBaseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in propertyHashtable) {
                    subBaseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    subBaseProperty.dirty = false;
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(DictionaryEntry baseDictionaryEntry in structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) baseDictionaryEntry.Value;
                    subStructuredPropertyBag.SetIsDirty(false);
                }
            }
        }
        // Set last, so a false call leaves the whole subtree clean. For example, after
        // AddIntegerProperty("a", "x", 1) section "a" is dirty, and root.SetIsDirty(false) clears
        // it too.
        isDirectlyDirty = isDirty;
    }

    /// <summary>
    /// True when this bag's direct flag, any property flag here, or any section below reports
    /// dirty. It stops at the first dirty item it finds.
    /// </summary>
    public bool IsDirty() {
        if(isDirectlyDirty == true) {
            return true;
        }
        {
            BaseProperty subBaseProperty;
            foreach(DictionaryEntry baseDictionaryEntry in propertyHashtable) {
                subBaseProperty = (BaseProperty) baseDictionaryEntry.Value;
                if(subBaseProperty.dirty == true) {
                    return true;
                }
            }
        }
        {
            StructuredPropertyBag   subStructuredPropertyBag;
            foreach(DictionaryEntry baseDictionaryEntry in structuredPropertyBagHashtable) {
                subStructuredPropertyBag = (StructuredPropertyBag) baseDictionaryEntry.Value;
                if(subStructuredPropertyBag.IsDirty() == true) {
                    return true;
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// A directly dirty bag reports (true, false) even when items below it are dirty as well. The
    /// second value is true only when the dirt comes from a property or a sub-section alone.
    /// </summary>
    public void GetIsDirty(out bool isDirty , out bool isIndirectlyDirty) {
        if(isDirectlyDirty == true) {
            isDirty         = true;
            isIndirectlyDirty = false;
        } else {
            {
                BaseProperty subBaseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in propertyHashtable) {
                    subBaseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    if(subBaseProperty.dirty == true) {
                        isDirty         = true;
                        isIndirectlyDirty = true;
                        return;
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(DictionaryEntry baseDictionaryEntry in structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) baseDictionaryEntry.Value;
                    if(subStructuredPropertyBag.IsDirty() == true) {
                        isDirty         = true;
                        isIndirectlyDirty = true;
                        return;
                    }
                }
            }
            isDirty         = false;
            isIndirectlyDirty = false;
        }
    }
    
    /// <summary>
    /// The empty path always names this bag and gives true. A missing or malformed path gives false
    /// instead of an exception.
    /// </summary>
    public bool IsPath(string path) {
        StructuredPropertyBag   structuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(structuredPropertyBag != null) {
            return true;
        } else {
            return false;
        }
    }
    
    /// <summary>
    /// Creates each missing section along the path from the top down and keeps the ones that exist.
    /// For "a.b.c" with "a" already there, it adds "b" under "a", then "c" under "a.b". An empty
    /// path does nothing.
    /// </summary>
    public void CreatePath(string path) {
        if(path.Length > 0) {
            string              topLevelName;
            string              remainingPath;
            string              currentPath = String.Empty;
            do {
                // The result of the split is not checked. An empty element, as in "a..b", yields
                // an empty name that AddSection rejects with ArgumentException, after the earlier
                // sections have already been created.
                SplitPathFromTop(path , internalPathDelimiter , out topLevelName , out remainingPath);
                if(IsSection(currentPath , topLevelName) == false) {
                    AddSection(currentPath , topLevelName);
                }
                // currentPath grows by one element each round, so IsSection and AddSection always
                // resolve from this bag as root.
                if(currentPath.Length > 0) {
                    currentPath = currentPath + internalPathDelimiter + topLevelName;
                } else {
                    currentPath = topLevelName;
                }
                path        = remainingPath;
            } while(remainingPath.Length > 0);
        }
    }
    
/* StandardStructuredPropertyBagSpecificFunctions  ends here   ************************************************************/




/* StructuredPropertyBag specific functions  starts here ******************************************************************/
    
    public void AddSection(string path , string sectionName) {
        // Adds an empty section under the bag that path names, with case ignored for duplicates.
        // The new section takes this bag's output flags and delimiter, and the containing bag is
        // marked directly dirty.
        if(IsValidName(sectionName) == true) {
            // An empty path names this bag itself.
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                if(containingStructuredPropertyBag.structuredPropertyBagHashtable.Contains(sectionName) == false) {
                    // Adding a section cannot invalidate any cached path, because every bag a
                    // cached path points to stays in place, so no cache is dropped here.
                    StructuredPropertyBag   structuredPropertyBag = new StructuredPropertyBag(sectionName , GenerateFormattedSpbXml , GenerateSpbXmlHeader , PathDelimiter);
                    containingStructuredPropertyBag.structuredPropertyBagHashtable.Add(sectionName , structuredPropertyBag);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Section <{0}> already exists on path <{1}> at Name:<{2}>" , sectionName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid name <{0}> at Name:<{1}>" , sectionName , Name));
        }
    }
    
    /// <summary>
    /// Removes a whole section and everything below it. It marks the containing bag dirty and drops
    /// that bag's path cache, which might otherwise point into the removed section.
    /// </summary>
    public void RemoveSection(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            if(containingStructuredPropertyBag.structuredPropertyBagHashtable.Contains(sectionName) == true) {
                containingStructuredPropertyBag.structuredPropertyBagHashtable.Remove(sectionName);
                containingStructuredPropertyBag.SetIsDirty(true);
                // The removed section's own content and flags are left as they were; it is only
                // detached from its parent.
                containingStructuredPropertyBag.InvalidateCache();
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Renames a section by moving it to a new key and changing its Name to match. The renamed
    /// section is marked directly dirty; the containing bag's own flag is not set. A rename that
    /// only changes case, such as "Net" to "NET", throws, because the lookup below ignores case.
    /// </summary>
    public void RenameSection(string path , string oldSectionName , string newSectionName) {
        if(IsValidName(newSectionName) == true) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                // The new name is checked for a collision before the old section is looked up, so
                // a collision is reported even when the old name does not exist.
                if(containingStructuredPropertyBag.structuredPropertyBagHashtable.Contains(newSectionName) == false) {
                    StructuredPropertyBag   oldStructuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[oldSectionName];
                    if(oldStructuredPropertyBag != null) {
                        containingStructuredPropertyBag.structuredPropertyBagHashtable.Remove(oldSectionName);
                        // Name validation runs again here, but it cannot fail, because the new
                        // name passed IsValidName above.
                        oldStructuredPropertyBag.Name = newSectionName;
                        oldStructuredPropertyBag.SetIsDirty(true);
                        containingStructuredPropertyBag.structuredPropertyBagHashtable.Add(newSectionName , oldStructuredPropertyBag);
                        // Dropped because a cached path that runs through the old name would
                        // otherwise still resolve.
                        containingStructuredPropertyBag.InvalidateCache();
                    } else {
                        throw new ArgumentException(String.Format("Old section <{0}> does not exist on path <{1}> at Name:<{2}>" , oldSectionName , path , Name));
                    }
                } else {
                    throw new ArgumentException(String.Format("New section <{0}> already exist on path <{1}> at Name:<{2}>" , newSectionName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid new name <{0}> at Name:<{1}>" , newSectionName , Name));
        }
    }

    /// <summary>
    /// Renames every section named oldSectionName, with case ignored, anywhere under the start
    /// path. If any section under the start already has the new name, it returns false and changes
    /// nothing.
    /// </summary>
    public bool RenameAllSections(string searchStartPath , string oldSectionName , string newSectionName) {
        string[]                pathNameStrArr = AllSectionPathNamesByName(searchStartPath , newSectionName);
        // The arrays come from AllSectionPathNamesByName, which returns an empty array, not null,
        // when nothing matches.
        if(pathNameStrArr == null || pathNameStrArr.Length == 0) {          // No collisons
            string[]            pathNameOldStrArr = AllSectionPathNamesByName(searchStartPath , oldSectionName);
            int                 index;
            string              path;
            // Deepest paths first, so each path still resolves when its turn comes.
            Array.Reverse(pathNameOldStrArr);
            // Worked case: sections "x" and "x.x" sort as ["x", "x.x"] and reverse to ["x.x",
            // "x"]. Renaming the root "x" first would leave the path "x" unresolvable for the
            // inner section, and RenameSection would throw.
            foreach(string currentPathName in pathNameOldStrArr) {
                // The text before the last delimiter is the parent path: "x.x" gives "x". A
                // top-level name has no delimiter, gives -1 and so uses the empty root path. The
                // returned paths already include searchStartPath, so they resolve from this bag.
                index = currentPathName.LastIndexOf(PathDelimiter);
                if(index > 0) {
                    path  = currentPathName.Substring(0 , index);
                    RenameSection(path , oldSectionName , newSectionName);
                } else {
                    RenameSection(String.Empty , oldSectionName , newSectionName);
                }
            }
            return true;
        } else {
            return false;
        }
    }
    
    /// <summary>
    /// Renames every property named oldPropertyName, of any kind, under the start path, after
    /// checking that no property already has the new name. Renaming a property changes no section
    /// path, so any order works. An invalid new name passes the check, because no property can have
    /// it, and the first RenameProperty then throws.
    /// </summary>
    public bool RenameAllProperties(string searchStartPath , string oldPropertyName , string newPropertyName) {
        string[]                pathNameStrArr = AllPropertyPathNamesByName(searchStartPath , newPropertyName);
        if(pathNameStrArr == null || pathNameStrArr.Length == 0) {          // No collisons
            string[]            pathNameOldStrArr = AllPropertyPathNamesByName(searchStartPath , oldPropertyName);
            int                 index;
            string              path;
            // Renames that happened before a throw stay in place; nothing is rolled back.
            foreach(string currentPathName in pathNameOldStrArr) {
                index = currentPathName.LastIndexOf(PathDelimiter);
                if(index > 0) {
                    path  = currentPathName.Substring(0 , index);
                    RenameProperty(path , oldPropertyName , newPropertyName);
                } else {
                    RenameProperty(String.Empty , oldPropertyName , newPropertyName);
                }
            }
            return true;
        } else {
            return false;
        }
    }
    
    /// <summary>
    /// Like RenameAllProperties, but both the collision search and the rename set are limited to
    /// properties of the given kind.
    /// </summary>
    public bool RenameAllPropertiesByType(string searchStartPath , PropertyTypeEnu propertyType , string oldPropertyName , string newPropertyName) {
        string[]                pathNameStrArr = AllPropertyPathNamesByTypeAndName(searchStartPath , propertyType , newPropertyName);
        if(pathNameStrArr == null || pathNameStrArr.Length == 0) {          // No collisons
            string[]            pathNameOldStrArr = AllPropertyPathNamesByTypeAndName(searchStartPath , propertyType , oldPropertyName);
            int                 index;
            string              path;
            foreach(string currentPathName in pathNameOldStrArr) {
                index = currentPathName.LastIndexOf(PathDelimiter);
                if(index > 0) {
                    path  = currentPathName.Substring(0 , index);
                    RenameProperty(path , oldPropertyName , newPropertyName);
                } else {
                    RenameProperty(String.Empty , oldPropertyName , newPropertyName);
                }
            }
            return true;
        } else {
            return false;
        }
    }
    
    /// <summary>
    /// Targets the section named by the source bag's Name under path. An existing one is merged
    /// when allowed and throws otherwise; a new one receives an independent deep copy. The caller's
    /// bag is never attached, so later changes to it do not show up here.
    /// </summary>
    public void SetStructuredPropertyBagAsSection(string path , StructuredPropertyBag structuredPropertyBag , bool allowMergeWithExistingSection, bool allowOverwriteExistingProperties) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   oldStructuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[structuredPropertyBag.Name];
            if(oldStructuredPropertyBag != null) {
                if(allowMergeWithExistingSection == true) {
                    // InternalMerge marks the target sections dirty itself, and only where
                    // something was actually added or replaced.
                    oldStructuredPropertyBag.InternalMerge(structuredPropertyBag , allowOverwriteExistingProperties);
                } else {
                    throw new ArgumentException(String.Format("Section <{0}> already exists on path <{1}> at Name:<{2}>" , structuredPropertyBag.Name , path , Name));
                }
            } else {
                // The copy takes this bag's delimiter throughout, whatever delimiter the source
                // used.
                StructuredPropertyBag   newStructuredPropertyBag = structuredPropertyBag.ContentAsStructuredPropertyBag();
                newStructuredPropertyBag.PathDelimiter = PathDelimiter;
                containingStructuredPropertyBag.structuredPropertyBagHashtable.Add(newStructuredPropertyBag.Name , newStructuredPropertyBag);
                containingStructuredPropertyBag.SetIsDirty(true);
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// The strict variant: it never merges and throws if a section with that name, case ignored,
    /// exists.
    /// </summary>
    public void SetStructuredPropertyBagAsSection(string path , StructuredPropertyBag structuredPropertyBag) {
        StructuredPropertyBag    containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            if(containingStructuredPropertyBag.structuredPropertyBagHashtable.Contains(structuredPropertyBag.Name) == false) {
                StructuredPropertyBag   newStructuredPropertyBag = structuredPropertyBag.ContentAsStructuredPropertyBag();
                newStructuredPropertyBag.PathDelimiter = PathDelimiter;
                containingStructuredPropertyBag.structuredPropertyBagHashtable.Add(newStructuredPropertyBag.Name , newStructuredPropertyBag);
                containingStructuredPropertyBag.SetIsDirty(true);
            } else {
                throw new ArgumentException(String.Format("Section <{0}> already exists on path <{1}> at Name:<{2}>" , structuredPropertyBag.Name , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns a deep copy, so changes to it do not reach this tree. Like every clone, it starts
    /// clean.
    /// </summary>
    public StructuredPropertyBag SectionAsStructuredPropertyBag(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                return structuredPropertyBag.ContentAsStructuredPropertyBag();
            } else {
                throw new ArgumentException(String.Format("Section <{0}> not found on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns the live bag, so changes made through it change this tree, and its dirty flags show
    /// up in this bag's IsDirty. An empty path returns this bag itself.
    /// </summary>
    public StructuredPropertyBag StructuredPropertyBagByReference(string path) {
        StructuredPropertyBag   structuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(structuredPropertyBag != null) {
            return structuredPropertyBag;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Empties one section but keeps it in place, marking it dirty only when something was removed.
    /// The containing bag's flags are not changed.
    /// </summary>
    public void RemoveAllSectionContent(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                if(structuredPropertyBag.propertyHashtable.Count > 0) {
                    structuredPropertyBag.propertyHashtable.Clear();
                    structuredPropertyBag.SetIsDirty(true);
                }
                if(structuredPropertyBag.structuredPropertyBagHashtable.Count > 0) {
                    structuredPropertyBag.structuredPropertyBagHashtable.Clear();
                    structuredPropertyBag.SetIsDirty(true);
                }
                // The section's own cache is dropped, because its cached path may point into
                // removed content.
                structuredPropertyBag.InvalidateCache();
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// A section counts as empty when it has no properties and no sub-sections; its name is not
    /// considered.
    /// </summary>
    public bool IsSectionEmpty(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                if(structuredPropertyBag.structuredPropertyBagHashtable.Count == 0 && structuredPropertyBag.propertyHashtable.Count == 0) {
                    return true;
                }
                return false;
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Passing false clears the section's whole subtree; passing true sets only the section's own
    /// direct flag.
    /// </summary>
    public void SetIsSectionDirty(string path , string sectionName , bool isDirty) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                structuredPropertyBag.SetIsDirty(isDirty);
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Gives the same recursive answer as calling IsDirty on the section itself.
    /// </summary>
    public bool IsSectionDirty(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                return structuredPropertyBag.IsDirty();
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Returns the section's pair from GetIsDirty, in which direct dirt masks indirect dirt.
    /// </summary>
    public void GetIsSectionDirty(string path , string sectionName , out bool isDirty , out bool isIndirectlyDirty) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                structuredPropertyBag.GetIsDirty(out isDirty , out isIndirectlyDirty);
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Returns false for a missing path instead of throwing, so it works as a plain test;
    /// CreatePath relies on it that way.
    /// </summary>
    public bool IsSection(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            return containingStructuredPropertyBag.structuredPropertyBagHashtable.Contains(sectionName);
        } else {
            return false;
        }
    }
    
    /// <summary>
    /// Counts every section below the path at every depth. If root has "a" and "a" holds "b" and
    /// "c", TotalNumberOfSections("") = 1 + (2 + 0 + 0) = 3.
    /// </summary>
    public int TotalNumberOfSections(string path) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            int                 count = containingStructuredPropertyBag.structuredPropertyBagHashtable.Count;
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    // The empty path makes each sub-bag count from itself.
                    count += subStructuredPropertyBag.TotalNumberOfSections("");
                }
            }
            return count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Counts only the direct sub-sections of the bag that path names.
    /// </summary>
    public int NumberOfSections(string path) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            return containingStructuredPropertyBag.structuredPropertyBagHashtable.Count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Matching ignores case. Section names containing '*' or '?' are never counted, because
    /// WildCardMatch rejects them.
    /// </summary>
    public int NumberOfSectionsByWildCardPattern(string path , string sectionNameWildcardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            int                     count = 0;
            StructuredPropertyBag   subStructuredPropertyBag;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                if(WildCardMatch(subStructuredPropertyBag.Name , sectionNameWildcardPattern , true) == true) {
                    count++;
                }
            }
            return count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Returns the direct section names with their stored casing, sorted by Array.Sort's default
    /// string comparison.
    /// </summary>
    public string[] SectionNames(string path) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            ArrayList               arrList = new ArrayList();
            StructuredPropertyBag   subStructuredPropertyBag;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                arrList.Add(subStructuredPropertyBag.Name);
            }
            // Type.GetType("System.String") gives the string type, so ToArray returns a real
            // string[] and the cast holds.
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Same as SectionNames, but keeps only names the pattern matches, with case ignored.
    /// </summary>
    public string[] SectionNamesByWildCardPattern(string path , string sectionNameWildcardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            ArrayList               arrList = new ArrayList();
            StructuredPropertyBag   subStructuredPropertyBag;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                if(WildCardMatch(subStructuredPropertyBag.Name , sectionNameWildcardPattern , true) == true) {
                    arrList.Add(subStructuredPropertyBag.Name);
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Lists the paths of all sections below the start, each prefixed with the start path. If root
    /// holds "a" (with "b" inside) and "c", the call with "" gives ["a", "a.b", "c"], and the call
    /// with "a" gives ["a.b"].
    /// </summary>
    public string[] AllSectionPathNames(string searchStartPath) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            // The delimiter is appended only for a non-empty start, so results for the root carry
            // no leading delimiter.
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    arrList.Add(currentPath + subStructuredPropertyBag.Name);
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    // Called with the empty path, the sub-bag returns paths relative to itself,
                    // and this loop prefixes them with the sub-bag's path.
                    subStrArr = subStructuredPropertyBag.AllSectionPathNames("");
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }
    
    /// <summary>
    /// Finds every section with the given name, case ignored, at any depth. For root {x {x}} and
    /// the name "x" it returns ["x", "x.x"]. RenameAllSections depends on this sorted order.
    /// </summary>
    public string[] AllSectionPathNamesByName(string searchStartPath , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    // The comparison ignores case using the current culture rather than the
                    // invariant one.
                    if(String.Compare(sectionName , subStructuredPropertyBag.Name , ConstIgnoreCase) == 0) {
                        arrList.Add(currentPath + subStructuredPropertyBag.Name);
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllSectionPathNamesByName("" , sectionName);
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }

    /// <summary>
    /// Like AllSectionPathNames, but keeps only sections whose names the pattern matches, case
    /// ignored. Descendants of a non-matching section are still searched.
    /// </summary>
    public string[] AllSectionPathNamesByWildCardPattern(string searchStartPath , string sectionNameWildcardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    if(WildCardMatch(subStructuredPropertyBag.Name , sectionNameWildcardPattern , true) == true) {
                        arrList.Add(currentPath + subStructuredPropertyBag.Name);
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllSectionPathNamesByWildCardPattern("" , sectionNameWildcardPattern);
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }

    
    /// <summary>
    /// The name is validated before the path is resolved. A duplicate, case ignored, throws. The
    /// new property starts clean, while the containing bag is marked directly dirty.
    /// </summary>
    public void AddBooleanProperty(string path , string propertyName , bool propertyValue) {
        if(IsValidName(propertyName) == true) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                if(containingStructuredPropertyBag.propertyHashtable.Contains(propertyName) == false) {
                    BooleanProperty         booleanProperty = new BooleanProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , booleanProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid name <{0}> at Name:<{1}>" , propertyName , Name));
        }
    }
    
    /// <summary>
    /// The property has to exist and hold a boolean. Only a real change sets the property's own
    /// flag; writing the same value leaves it clean. The bag's direct flag is not touched, but
    /// IsDirty still sees the property flag.
    /// </summary>
    public void SetBooleanPropertyValue (string path , string propertyName , bool propertyValue) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BooleanProperty)) {
                    BooleanProperty         booleanProperty = (BooleanProperty) baseProperty;
                    // Skipping equal values keeps repeated writes of the same setting from making
                    // the tree look changed.
                    if(booleanProperty.propertyValue != propertyValue) {
                        booleanProperty.propertyValue = propertyValue;
                        booleanProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// With createIfNotExist, a missing property is added and marks the containing bag dirty. A
    /// name that fails IsValidName is not added, and the call throws as for a missing property.
    /// </summary>
    public void SetBooleanPropertyValue (string path , string propertyName , bool propertyValue , bool createIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BooleanProperty)) {
                    BooleanProperty         booleanProperty = (BooleanProperty) baseProperty;
                    if(booleanProperty.propertyValue != propertyValue) {
                        booleanProperty.propertyValue = propertyValue;
                        booleanProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                // A missing property whose name is invalid is reported as missing, even when
                // createIfNotExist is true.
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    BooleanProperty         booleanProperty = new BooleanProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , booleanProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// The runtime type has to be exactly BooleanProperty; a property of another kind with this
    /// name throws rather than being converted.
    /// </summary>
    public bool BooleanPropertyValue (string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                // The exact type test excludes subclasses; all the property classes are private
                // and sealed off in practice by this file's own use.
                if(baseProperty.GetType() == typeof(BooleanProperty)) {
                    BooleanProperty         booleanProperty = (BooleanProperty) baseProperty;
                    return booleanProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// An existing boolean is returned unchanged and the initial value is ignored. A missing one
    /// with a valid name is created with the initial value, which is then returned, and the
    /// containing bag is marked dirty.
    /// </summary>
    public bool BooleanPropertyValue (string path , string propertyName , bool createIfNotExist , bool initialPropertyValueIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BooleanProperty)) {
                    BooleanProperty         booleanProperty = (BooleanProperty) baseProperty;
                    return booleanProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                // The new property itself starts clean; only the containing bag's direct flag
                // records the addition.
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    BooleanProperty         booleanProperty = new BooleanProperty(propertyName , initialPropertyValueIfNotExist);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , booleanProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                    return booleanProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Follows the same rules as AddBooleanProperty: validate the name, resolve the path, reject
    /// duplicates with case ignored, and mark the containing bag dirty.
    /// </summary>
    public void AddIntegerProperty(string path , string propertyName , int propertyValue) {
        if(IsValidName(propertyName) == true) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                if(containingStructuredPropertyBag.propertyHashtable.Contains(propertyName) == false) {
                    IntegerProperty         integerProperty = new IntegerProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , integerProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid name <{0}> at Name:<{1}>" , propertyName , Name));
        }
    }
    
    /// <summary>
    /// The property has to exist and hold an integer. A real change sets its own dirty flag, and
    /// equal values leave it clean.
    /// </summary>
    public void SetIntegerPropertyValue (string path , string propertyName , int propertyValue) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(IntegerProperty)) {
                    IntegerProperty         integerProperty = (IntegerProperty) baseProperty;
                    // For example, setting 80 over a stored 80 changes nothing, while setting 81
                    // stores 81 and sets the flag.
                    if(integerProperty.propertyValue != propertyValue) {
                        integerProperty.propertyValue = propertyValue;
                        integerProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// With createIfNotExist true and a valid name, a missing integer is added with this value and
    /// the containing bag is marked dirty; otherwise a missing property throws.
    /// </summary>
    public void SetIntegerPropertyValue (string path , string propertyName , int propertyValue , bool createIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(IntegerProperty)) {
                    IntegerProperty         integerProperty = (IntegerProperty) baseProperty;
                    if(integerProperty.propertyValue != propertyValue) {
                        integerProperty.propertyValue = propertyValue;
                        integerProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    IntegerProperty         integerProperty = new IntegerProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , integerProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Reads the stored int. A missing property, a missing path or a property of another kind each
    /// throws ArgumentException with its own message.
    /// </summary>
    public int IntegerPropertyValue (string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(IntegerProperty)) {
                    IntegerProperty         integerProperty = (IntegerProperty) baseProperty;
                    return integerProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns the existing integer, or creates it from the initial value when allowed, marking the
    /// bag dirty, and returns that value.
    /// </summary>
    public int IntegerPropertyValue (string path , string propertyName , bool createIfNotExist , int initialPropertyValueIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(IntegerProperty)) {
                    IntegerProperty         integerProperty = (IntegerProperty) baseProperty;
                    return integerProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    IntegerProperty         integerProperty = new IntegerProperty(propertyName , initialPropertyValueIfNotExist);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , integerProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                    return integerProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Follows the same rules as the other Add methods; the double is stored exactly as given.
    /// </summary>
    public void AddFloatingPointProperty(string path , string propertyName , double propertyValue) {
        if(IsValidName(propertyName) == true) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                if(containingStructuredPropertyBag.propertyHashtable.Contains(propertyName) == false) {
                    FloatingPointProperty   floatingPointProperty = new FloatingPointProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , floatingPointProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid name <{0}> at Name:<{1}>" , propertyName , Name));
        }
    }
    
    /// <summary>
    /// The property has to exist and hold a double. The change test uses IEEE comparison: writing
    /// -0.0 over 0.0 stores nothing and leaves the flag as it is, while writing NaN over NaN stores
    /// it again and sets the flag.
    /// </summary>
    public void SetFloatingPointPropertyValue (string path , string propertyName , double propertyValue) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    FloatingPointProperty   floatingPointProperty = (FloatingPointProperty) baseProperty;
                    // Only a value that compares unequal is stored, so the flag tracks numeric
                    // changes rather than writes.
                    if(floatingPointProperty.propertyValue != propertyValue) {
                        floatingPointProperty.propertyValue = propertyValue;
                        floatingPointProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// With createIfNotExist true and a valid name, a missing double is created with this value and
    /// the containing bag is marked dirty.
    /// </summary>
    public void SetFloatingPointPropertyValue (string path , string propertyName , double propertyValue , bool createIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    FloatingPointProperty   floatingPointProperty = (FloatingPointProperty) baseProperty;
                    if(floatingPointProperty.propertyValue != propertyValue) {
                        floatingPointProperty.propertyValue = propertyValue;
                        floatingPointProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    FloatingPointProperty   floatingPointProperty = new FloatingPointProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , floatingPointProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Reads the stored double; a property of another kind throws instead of being converted, so an
    /// integer property cannot be read as a double.
    /// </summary>
    public double FloatingPointPropertyValue (string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    FloatingPointProperty   floatingPointProperty = (FloatingPointProperty) baseProperty;
                    return floatingPointProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns the existing double, or creates it from the initial value when allowed and returns
    /// that value.
    /// </summary>
    public double FloatingPointPropertyValue (string path , string propertyName , bool createIfNotExist , double initialPropertyValueIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    FloatingPointProperty   floatingPointProperty = (FloatingPointProperty) baseProperty;
                    return floatingPointProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    FloatingPointProperty   floatingPointProperty = new FloatingPointProperty(propertyName , initialPropertyValueIfNotExist);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , floatingPointProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                    return floatingPointProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Stores the caller's array reference as given, which may be null; later writes into that
    /// array change the stored bytes.
    /// </summary>
    public void AddBinaryProperty(string path , string propertyName , byte[] propertyValue) {
        if(IsValidName(propertyName) == true) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                if(containingStructuredPropertyBag.propertyHashtable.Contains(propertyName) == false) {
                    BinaryProperty          binaryProperty = new BinaryProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , binaryProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid name <{0}> at Name:<{1}>" , propertyName , Name));
        }
    }
    
    /// <summary>
    /// The property has to exist and hold a byte array. A change stores the new array reference and
    /// sets the property's own dirty flag.
    /// </summary>
    public void SetBinaryPropertyValue (string path , string propertyName , byte[] propertyValue) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BinaryProperty)) {
                    BinaryProperty          binaryProperty = (BinaryProperty) baseProperty;
                    if(binaryProperty.propertyValue != propertyValue) {
                        binaryProperty.propertyValue = propertyValue;
                        binaryProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// With createIfNotExist true and a valid name, a missing binary property is created holding
    /// the given array reference.
    /// </summary>
    public void SetBinaryPropertyValue (string path , string propertyName , byte[] propertyValue , bool createIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BinaryProperty)) {
                    BinaryProperty          binaryProperty = (BinaryProperty) baseProperty;
                    if(binaryProperty.propertyValue != propertyValue) {
                        binaryProperty.propertyValue = propertyValue;
                        binaryProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    BinaryProperty          binaryProperty = new BinaryProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , binaryProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns the stored array itself, not a copy; writing into it changes the stored bytes
    /// without setting any dirty flag.
    /// </summary>
    public byte[] BinaryPropertyValue (string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BinaryProperty)) {
                    BinaryProperty          binaryProperty = (BinaryProperty) baseProperty;
                    // The value may be null when a null array was added or set.
                    return binaryProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns the existing array, or creates the property from the initial array when allowed and
    /// returns that same array.
    /// </summary>
    public byte[] BinaryPropertyValue (string path , string propertyName , bool createIfNotExist , byte[] initialPropertyValueIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BinaryProperty)) {
                    BinaryProperty          binaryProperty = (BinaryProperty) baseProperty;
                    return binaryProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    BinaryProperty          binaryProperty = new BinaryProperty(propertyName , initialPropertyValueIfNotExist);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , binaryProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                    return binaryProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Accepts a null or empty value; only the name is validated.
    /// </summary>
    public void AddTextProperty(string path , string propertyName , string propertyValue) {
        if(IsValidName(propertyName) == true) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                if(containingStructuredPropertyBag.propertyHashtable.Contains(propertyName) == false) {
                    TextProperty            textProperty = new TextProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , textProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid name <{0}> at Name:<{1}>" , propertyName , Name));
        }
    }
    
    /// <summary>
    /// The property has to exist and hold text. The change test compares contents with case, so
    /// "On" over "on" counts as a change, while the same text leaves the flag clean.
    /// </summary>
    public void SetTextPropertyValue (string path , string propertyName , string propertyValue) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(TextProperty)) {
                    TextProperty            textProperty = (TextProperty) baseProperty;
                    // Null and a non-null string differ, so setting null over "" marks the
                    // property dirty.
                    if(textProperty.propertyValue != propertyValue) {
                        textProperty.propertyValue = propertyValue;
                        textProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// With createIfNotExist true and a valid name, a missing text property is created with this
    /// value, which may be null.
    /// </summary>
    public void SetTextPropertyValue (string path , string propertyName , string propertyValue , bool createIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(TextProperty)) {
                    TextProperty            textProperty = (TextProperty) baseProperty;
                    if(textProperty.propertyValue != propertyValue) {
                        textProperty.propertyValue = propertyValue;
                        textProperty.dirty         = true;
                    }
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    TextProperty            textProperty = new TextProperty(propertyName , propertyValue);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , textProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Returns the stored string, which may be null.
    /// </summary>
    public string TextPropertyValue (string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(TextProperty)) {
                    TextProperty            textProperty = (TextProperty) baseProperty;
                    return textProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns the existing text, or creates it from the initial value when allowed and returns
    /// that value.
    /// </summary>
    public string TextPropertyValue (string path , string propertyName , bool createIfNotExist , string initialPropertyValueIfNotExist) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(TextProperty)) {
                    TextProperty            textProperty = (TextProperty) baseProperty;
                    return textProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Invalid type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                if(createIfNotExist == true && IsValidName(propertyName) == true) {
                    TextProperty            textProperty = new TextProperty(propertyName , initialPropertyValueIfNotExist);
                    containingStructuredPropertyBag.propertyHashtable.Add(propertyName , textProperty);
                    containingStructuredPropertyBag.SetIsDirty(true);
                    return textProperty.propertyValue;
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
                }
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Marks the containing bag dirty. Property removal needs no cache change, because cached paths
    /// only ever name sections.
    /// </summary>
    public void RemoveProperty(string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            if(containingStructuredPropertyBag.propertyHashtable.Contains(propertyName) == true) {
                containingStructuredPropertyBag.propertyHashtable.Remove(propertyName);
                containingStructuredPropertyBag.SetIsDirty(true);
            } else {
                throw new ArgumentException(String.Format("Property <{0}> not found on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Moves a property to a new key and updates its name. The property is marked dirty; the bag's
    /// direct flag is not set. A rename that only changes case, such as "Port" to "PORT", throws as
    /// already existing, because the lookup ignores case.
    /// </summary>
    public void RenameProperty(string path , string oldPropertyName , string newPropertyName) {
        if(IsValidName(newPropertyName) == true) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                // The collision check runs before the old name is looked up, so it is reported
                // first.
                if(containingStructuredPropertyBag.propertyHashtable.Contains(newPropertyName) == false) {
                    BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[oldPropertyName];
                    if(baseProperty != null) {
                        // Removed before the rename and re-added after it, so the key always
                        // equals the property's name.
                        containingStructuredPropertyBag.propertyHashtable.Remove(oldPropertyName);
                        baseProperty.name  = newPropertyName;
                        baseProperty.dirty = true;
                        containingStructuredPropertyBag.propertyHashtable.Add(newPropertyName , baseProperty);
                    } else {
                        throw new ArgumentException(String.Format("Old property <{0}> not found on path <{1}> at Name:<{2}>" , oldPropertyName , path , Name));
                    }
                } else {
                    throw new ArgumentException(String.Format("New property <{0}> already exists on path <{1}> at Name:<{2}>" , newPropertyName , path , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid new name <{0}> at Name:<{1}>" , newPropertyName , Name));
        }
    }
    
    /// <summary>
    /// Sets or clears only this property's flag; the containing bag's direct flag is not changed.
    /// </summary>
    public void SetIsPropertyDirty(string path , string propertyName , bool isDirty) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                baseProperty.dirty = isDirty;
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns only this property's own flag, not the bag's.
    /// </summary>
    public bool IsPropertyDirty(string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                return baseProperty.dirty;
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Unlike IsSection, a missing path throws here instead of returning false.
    /// </summary>
    public bool IsProperty(string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            return containingStructuredPropertyBag.propertyHashtable.Contains(propertyName);
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Maps the property's exact runtime class to the public kind.
    /// </summary>
    public PropertyTypeEnu PropertyType(string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                if(baseProperty.GetType() == typeof(BooleanProperty)) {
                    return PropertyTypeEnu.BooleanPropertyType;
                } else if(baseProperty.GetType() == typeof(IntegerProperty)) {
                    return PropertyTypeEnu.IntegerPropertyType;
                } else if(baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    return PropertyTypeEnu.FloatingPointPropertyType;
                } else if(baseProperty.GetType () == typeof(BinaryProperty)) {
                    return PropertyTypeEnu.BinaryPropertyType;
                } else if(baseProperty.GetType() == typeof(TextProperty)) {
                    return PropertyTypeEnu.TextPropertyType;
                } else {
                    throw new ArgumentException(String.Format("Unknown type for property <{0}> at Name:<{1}>" , propertyName , Name));
                }
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Counts properties at every depth below the path. If root holds 2 properties and its section
    /// "a" holds 3, TotalNumberOfProperties("") = 2 + 3 = 5.
    /// </summary>
    public int TotalNumberOfProperties(string path) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            int                 count = containingStructuredPropertyBag.propertyHashtable.Count;
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    count += subStructuredPropertyBag.TotalNumberOfProperties("");
                }
            }
            return count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Counts only the properties held directly by the bag that path names.
    /// </summary>
    public int NumberOfProperties(string path) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            return containingStructuredPropertyBag.propertyHashtable.Count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Each branch pairs one kind with its class, so a property is counted only when its exact
    /// class matches the requested kind.
    /// </summary>
    public int NumberOfPropertiesByType(string path , PropertyTypeEnu propertyType) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            int                     count = 0;
            BaseProperty            baseProperty;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) dictionaryEntry.Value;
                if(propertyType == PropertyTypeEnu.BooleanPropertyType && baseProperty.GetType() == typeof(BooleanProperty)) {
                    count++;
                } else if(propertyType == PropertyTypeEnu.IntegerPropertyType && baseProperty.GetType() == typeof(IntegerProperty)) {
                    count++;
                } else if(propertyType == PropertyTypeEnu.FloatingPointPropertyType && baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    count++;
                } else if(propertyType == PropertyTypeEnu.BinaryPropertyType && baseProperty.GetType() == typeof(BinaryProperty)) {
                    count++;
                } else if(propertyType == PropertyTypeEnu.TextPropertyType && baseProperty.GetType() == typeof(TextProperty)) {
                    count++;
                }
            }
            return count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Matching ignores case, and names containing wildcard characters are never counted.
    /// </summary>
    public int NumberOfPropertiesByWildCardPattern(string path , string propertyNameWildCardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            int                     count = 0;
            BaseProperty            baseProperty;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) dictionaryEntry.Value;
                if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                    count++;
                }
            }
            return count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// A property has to pass both the kind test and the pattern match to be counted.
    /// </summary>
    public int NumberOfPropertiesByTypeAndWildCardPattern(string path , PropertyTypeEnu propertyType , string propertyNameWildCardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            int                     count = 0;
            BaseProperty            baseProperty;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) dictionaryEntry.Value;
                if(propertyType == PropertyTypeEnu.BooleanPropertyType && baseProperty.GetType() == typeof(BooleanProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        count++;
                    }
                } else if(propertyType == PropertyTypeEnu.IntegerPropertyType && baseProperty.GetType() == typeof(IntegerProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        count++;
                    }
                } else if(propertyType == PropertyTypeEnu.FloatingPointPropertyType && baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        count++;
                    }
                } else if(propertyType == PropertyTypeEnu.BinaryPropertyType && baseProperty.GetType() == typeof(BinaryProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        count++;
                    }
                } else if(propertyType == PropertyTypeEnu.TextPropertyType && baseProperty.GetType() == typeof(TextProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        count++;
                    }
                }
            }
            return count;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns the stored names with their original casing, sorted by Array.Sort's default string
    /// comparison.
    /// </summary>
    public string[] PropertyNames(string path) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            ArrayList               arrList = new ArrayList();
            BaseProperty            baseProperty;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) dictionaryEntry.Value;
                arrList.Add(baseProperty.name);
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Lists the direct properties of one kind, sorted. InternalGetSpbXml calls it once per kind to
    /// group its formatted output.
    /// </summary>
    public string[] PropertyNamesByType(string path , PropertyTypeEnu propertyType) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            ArrayList               arrList = new ArrayList();
            BaseProperty            baseProperty;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) dictionaryEntry.Value;
                if(propertyType == PropertyTypeEnu.BooleanPropertyType && baseProperty.GetType() == typeof(BooleanProperty)) {
                    arrList.Add(baseProperty.name);
                } else if(propertyType == PropertyTypeEnu.IntegerPropertyType && baseProperty.GetType() == typeof(IntegerProperty)) {
                    arrList.Add(baseProperty.name);
                } else if(propertyType == PropertyTypeEnu.FloatingPointPropertyType && baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    arrList.Add(baseProperty.name);
                } else if(propertyType == PropertyTypeEnu.BinaryPropertyType && baseProperty.GetType() == typeof(BinaryProperty)) {
                    arrList.Add(baseProperty.name);
                } else if(propertyType == PropertyTypeEnu.TextPropertyType && baseProperty.GetType() == typeof(TextProperty)) {
                    arrList.Add(baseProperty.name);
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Keeps only names the pattern matches, case ignored, sorted.
    /// </summary>
    public string[] PropertyNamesByWildCardPattern(string path , string propertyNameWildCardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            ArrayList               arrList = new ArrayList();
            BaseProperty            baseProperty;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) dictionaryEntry.Value;
                if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                    arrList.Add(baseProperty.name);
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Combines the kind filter with the pattern filter before sorting.
    /// </summary>
    public string[] PropertyNamesByTypeAndWildCardPattern(string path , PropertyTypeEnu propertyType , string propertyNameWildCardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            ArrayList               arrList = new ArrayList();
            BaseProperty            baseProperty;
            foreach(DictionaryEntry dictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) dictionaryEntry.Value;
                if(propertyType == PropertyTypeEnu.BooleanPropertyType && baseProperty.GetType() == typeof(BooleanProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        arrList.Add(baseProperty.name);
                    }
                } else if(propertyType == PropertyTypeEnu.IntegerPropertyType && baseProperty.GetType() == typeof(IntegerProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        arrList.Add(baseProperty.name);
                    }
                } else if(propertyType == PropertyTypeEnu.FloatingPointPropertyType && baseProperty.GetType() == typeof(FloatingPointProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        arrList.Add(baseProperty.name);
                    }
                } else if(propertyType == PropertyTypeEnu.BinaryPropertyType && baseProperty.GetType() == typeof(BinaryProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        arrList.Add(baseProperty.name);
                    }
                } else if(propertyType == PropertyTypeEnu.TextPropertyType && baseProperty.GetType() == typeof(TextProperty)) {
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        arrList.Add(baseProperty.name);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }
    
    /// <summary>
    /// Lists the path of every property below the start, sorted as a whole. If root holds property
    /// "p" and section "a" holding "q", the call with "" gives ["a.q", "p"].
    /// </summary>
    public string[] AllPropertyPathNames(string searchStartPath) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                BaseProperty            baseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                    baseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    arrList.Add(currentPath + baseProperty.name);
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry bagDictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) bagDictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllPropertyPathNames("");
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid search start path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }

    /// <summary>
    /// Finds every property with the given name, case ignored, of any kind, at any depth.
    /// RenameAllProperties uses it both for its collision test and for its rename list.
    /// </summary>
    public string[] AllPropertyPathNamesByName(string searchStartPath , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                BaseProperty            baseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                    baseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    if(String.Compare(propertyName , baseProperty.name , ConstIgnoreCase) == 0) {
                        arrList.Add(currentPath + baseProperty.name);
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry bagDictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) bagDictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllPropertyPathNamesByName("" , propertyName);
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid search start path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }

    /// <summary>
    /// Searches every depth; a section's name plays no part in which properties under it are
    /// matched.
    /// </summary>
    public string[] AllPropertyPathNamesByWildCardPattern(string searchStartPath , string propertyNameWildCardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                BaseProperty            baseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                    baseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                        arrList.Add(currentPath + baseProperty.name);
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry bagDictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) bagDictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllPropertyPathNamesByWildCardPattern("" , propertyNameWildCardPattern);
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid search start path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }
    
    /// <summary>
    /// Lists the paths of all properties of one kind at any depth, sorted.
    /// </summary>
    public string[] AllPropertyPathNamesByType(string searchStartPath , PropertyTypeEnu propertyType) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                BaseProperty            baseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                    baseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    if(propertyType == PropertyTypeEnu.BooleanPropertyType && baseProperty.GetType() == typeof(BooleanProperty)) {
                        arrList.Add(currentPath + baseProperty.name);
                    } else if(propertyType == PropertyTypeEnu.IntegerPropertyType && baseProperty.GetType() == typeof(IntegerProperty)) {
                        arrList.Add(currentPath + baseProperty.name);
                    } else if(propertyType == PropertyTypeEnu.FloatingPointPropertyType && baseProperty.GetType() == typeof(FloatingPointProperty)) {
                        arrList.Add(currentPath + baseProperty.name);
                    } else if(propertyType == PropertyTypeEnu.BinaryPropertyType && baseProperty.GetType() == typeof(BinaryProperty)) {
                        arrList.Add(currentPath + baseProperty.name);
                    } else if(propertyType == PropertyTypeEnu.TextPropertyType && baseProperty.GetType() == typeof(TextProperty)) {
                        arrList.Add(currentPath + baseProperty.name);
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry bagDictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) bagDictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllPropertyPathNamesByType("" , propertyType);
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid search start path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }
    
    /// <summary>
    /// Matches both the kind and the name, case ignored; RenameAllPropertiesByType builds its
    /// collision test and its rename list from it.
    /// </summary>
    public string[] AllPropertyPathNamesByTypeAndName(string searchStartPath , PropertyTypeEnu propertyType , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                BaseProperty            baseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                    baseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    if(propertyType == PropertyTypeEnu.BooleanPropertyType && baseProperty.GetType() == typeof(BooleanProperty)) {
                        if(String.Compare(propertyName , baseProperty.name , ConstIgnoreCase) == 0) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.IntegerPropertyType && baseProperty.GetType() == typeof(IntegerProperty)) {
                        if(String.Compare(propertyName , baseProperty.name , ConstIgnoreCase) == 0) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.FloatingPointPropertyType && baseProperty.GetType() == typeof(FloatingPointProperty)) {
                        if(String.Compare(propertyName , baseProperty.name , ConstIgnoreCase) == 0) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.BinaryPropertyType && baseProperty.GetType() == typeof(BinaryProperty)) {
                        if(String.Compare(propertyName , baseProperty.name , ConstIgnoreCase) == 0) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.TextPropertyType && baseProperty.GetType() == typeof(TextProperty)) {
                        if(String.Compare(propertyName , baseProperty.name , ConstIgnoreCase) == 0) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry bagDictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) bagDictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllPropertyPathNamesByTypeAndName("" , propertyType , propertyName);
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid search start path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }

    /// <summary>
    /// Matches both the kind and the wildcard pattern at every depth below the start path.
    /// </summary>
    public string[] AllPropertyPathNamesByTypeAndWildCardPattern(string searchStartPath , PropertyTypeEnu propertyType , string propertyNameWildCardPattern) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(searchStartPath);
        if(containingStructuredPropertyBag != null) {
            string              currentPath = searchStartPath;
            if(currentPath.Length > 0) {
                currentPath = currentPath + internalPathDelimiter;
            }
            ArrayList           arrList = new ArrayList();
            {
                BaseProperty            baseProperty;
                foreach(DictionaryEntry baseDictionaryEntry in containingStructuredPropertyBag.propertyHashtable) {
                    baseProperty = (BaseProperty) baseDictionaryEntry.Value;
                    if(propertyType == PropertyTypeEnu.BooleanPropertyType && baseProperty.GetType() == typeof(BooleanProperty)) {
                        if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.IntegerPropertyType && baseProperty.GetType() == typeof(IntegerProperty)) {
                        if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.FloatingPointPropertyType && baseProperty.GetType() == typeof(FloatingPointProperty)) {
                        if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.BinaryPropertyType && baseProperty.GetType() == typeof(BinaryProperty)) {
                        if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    } else if(propertyType == PropertyTypeEnu.TextPropertyType && baseProperty.GetType() == typeof(TextProperty)) {
                        if(WildCardMatch(baseProperty.name , propertyNameWildCardPattern , true) == true) {
                            arrList.Add(currentPath + baseProperty.name);
                        }
                    }
                }
            }
            {
                StructuredPropertyBag   subStructuredPropertyBag;
                string                  subPath;
                string[]                subStrArr;
                foreach(DictionaryEntry bagDictionaryEntry in containingStructuredPropertyBag.structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) bagDictionaryEntry.Value;
                    subPath   = currentPath + subStructuredPropertyBag.Name + internalPathDelimiter;
                    subStrArr = subStructuredPropertyBag.AllPropertyPathNamesByTypeAndWildCardPattern("" , propertyType , propertyNameWildCardPattern);
                    foreach(string subStr in subStrArr) {
                        arrList.Add(subPath + subStr);
                    }
                }
            }
            string[]        strArr = (string[]) arrList.ToArray(Type.GetType("System.String"));
            Array.Sort(strArr);
            return strArr;
        } else {
            throw new ArgumentException(String.Format("Invalid search start path <{0}> at Name:<{1}>" , searchStartPath , Name));
        }
    }

    
    /// <summary>
    /// A recursive estimate: two units per name character, plus each property's estimate, plus each
    /// sub-bag's total. For a bag "Cfg" holding the boolean "On" and an empty section "S": 3*2 +
    /// (2*2 + 4 + 16 + 4) + 1*2 = 6 + 28 + 2 = 36.
    /// </summary>
    public long Size() {
        long       size = internalName.Length * 2;
        {
            BaseProperty            baseProperty;
            foreach(DictionaryEntry baseDictionaryEntry in propertyHashtable) {
                baseProperty   = (BaseProperty) baseDictionaryEntry.Value;
                size          += baseProperty.Size();
            }
        }
        {
            StructuredPropertyBag   subStructuredPropertyBag;
            foreach(DictionaryEntry bagDictionaryEntry in structuredPropertyBagHashtable) {
                subStructuredPropertyBag = (StructuredPropertyBag) bagDictionaryEntry.Value;
                size = size + subStructuredPropertyBag.Size();
            }
        }
        return size;
    }
    
    /// <summary>
    /// Returns the recursive estimate for one section and everything below it.
    /// </summary>
    public long SizeOfSection(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag    structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                return structuredPropertyBag.Size();
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}> at Name:<{2}>" , sectionName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// Returns one property's estimate; for the boolean "Port" this is 32.
    /// </summary>
    public long SizeOfProperty(string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty             baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                return baseProperty.Size();
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}> at Name:<{2}>" , propertyName , path , Name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    
    /// <summary>
    /// Replaces this bag with the content of the first SPB element in the file; the root element's
    /// name attribute becomes this bag's name. If the file has no SPB element, the bag ends up
    /// empty and named "_".
    /// </summary>
    public void LoadFromSpbXmlFile(string spbXmlFileName) {
        // Clears first, so a failed or empty load never leaves old content mixed in.
        RemoveAllContent();
        Name = MakeValidName(String.Empty);
        using XmlTextReader     xmlTextReader = new XmlTextReader(spbXmlFileName);
        // Attribute values are taken as written, without normalization.
        xmlTextReader.Normalization       = false;
        // With no resolver, no external entities or DTDs are fetched while reading.
        xmlTextReader.XmlResolver         = null;
        // Whitespace nodes are skipped, so indented and compact files read the same way.
        xmlTextReader.WhitespaceHandling  = WhitespaceHandling.None;
        while(xmlTextReader.Read()) {
            // The element name match is ordinal and case-sensitive; anything before the first SPB
            // element is skipped.
            if(xmlTextReader.NodeType == XmlNodeType.Element && xmlTextReader.Name == ConstStructuredPropertyBagElementStr) {
                // An SPB element with no attributes cannot supply a name, so it stops the load
                // with the line and position.
                if(xmlTextReader.AttributeCount >= 1) {
                    bool            isDirty = false;
                    // A name that fails IsValidName, for example one containing '/', is made valid
                    // with '_' replacements rather than rejected.
                    string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
                    if(IsValidName(name) == false) {
                        name    = MakeValidName(name);
                        isDirty = true;                 // Due to "MakeValidName"
                    }
                    Name = name;
                    // Reads the root's content up to its closing tag, building sections and
                    // properties on this bag.
                    InternalSetSpbXml(xmlTextReader);
                    xmlTextReader.Close();
                    // When the name needed no change, this clears every dirty flag below as well,
                    // so the loaded tree starts clean. Otherwise only this bag's direct flag is
                    // set.
                    SetIsDirty(isDirty);
                    // Only the first SPB element is loaded; anything after it in the file is
                    // ignored.
                    break;
                } else {
                    throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
                }
            }
        }
    }
    
    /// <summary>
    /// Writes the whole tree to a file as UTF-8 without a byte order mark, creating or overwriting
    /// the file.
    /// </summary>
    public void SaveToSpbXmlFile(string spbXmlFileName) {
        using XmlTextWriter xmlTextWriter = new XmlTextWriter(spbXmlFileName , new UTF8Encoding(false));
        // Indented output also makes InternalGetSpbXml sort sections and group properties by kind.
        if(GenerateFormattedSpbXml == true) {
            xmlTextWriter.Formatting = Formatting.Indented;
        }
        if(GenerateSpbXmlHeader    == true) {
            // The declaration is written with standalone="yes".
            xmlTextWriter.WriteStartDocument(true);
        }
        // The root element and its name attribute are written here, because InternalGetSpbXml
        // writes only a bag's content.
        xmlTextWriter.WriteStartElement(ConstStructuredPropertyBagElementStr);
        xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , Name);
        // Writes every section and property under the root, recursively.
        InternalGetSpbXml(xmlTextWriter);
        xmlTextWriter.WriteFullEndElement();            // WriteFullEndElement as WriteEndElement do not give <xxx></xxx> when onle enetering a Element with no string (valid XML BTW)
        if(GenerateSpbXmlHeader    == true) {
            xmlTextWriter.WriteEndDocument();
        }
        xmlTextWriter.Flush();
        xmlTextWriter.Close();
    }
    
    /// <summary>
    /// Does the same as LoadFromSpbXmlFile, but reads from a string. If no SPB element is found,
    /// the bag stays empty and named "_".
    /// </summary>
    public void SetSpbXml(string spbXml) {
        RemoveAllContent();
        Name = MakeValidName(String.Empty);
        // The Element context lets the reader parse a fragment, so text produced by SpbXml with or
        // without a declaration can be read back.
        XmlTextReader           xmlTextReader = new XmlTextReader(spbXml , XmlNodeType.Element , null);
        xmlTextReader.Normalization       = false;
        xmlTextReader.XmlResolver         = null;
        xmlTextReader.WhitespaceHandling  = WhitespaceHandling.None;
        // Reads in document order until the first SPB element, which becomes this bag.
        while(xmlTextReader.Read()) {
            if(xmlTextReader.NodeType == XmlNodeType.Element && xmlTextReader.Name == ConstStructuredPropertyBagElementStr) {
                if(xmlTextReader.AttributeCount >= 1) {
                    bool            isDirty = false;
                    string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
                    if(IsValidName(name) == false) {
                        name    = MakeValidName(name);
                        isDirty = true;                 // Due to "MakeValidName"
                    }
                    Name = name;
                    InternalSetSpbXml(xmlTextReader);
                    SetIsDirty(isDirty);
                    break;
                } else {
                    throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
                }
            }
        }
    }
    
    /// <summary>
    /// Produces the same text that SaveToSpbXmlFile writes to a file.
    /// </summary>
    public string SpbXml() {
        // The starting capacity is only a hint; the stream grows if the XML is larger.
        MemoryStream        memStream = new MemoryStream(10 * 1024);
        XmlTextWriter       xmlTextWriter = new XmlTextWriter(memStream , new UTF8Encoding(false));
        if(GenerateFormattedSpbXml == true) {
            xmlTextWriter.Formatting = Formatting.Indented;
        }
        if(GenerateSpbXmlHeader    == true) {
            xmlTextWriter.WriteStartDocument(true);
        }
        xmlTextWriter.WriteStartElement(ConstStructuredPropertyBagElementStr);
        xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , Name);
        InternalGetSpbXml(xmlTextWriter);
        xmlTextWriter.WriteFullEndElement();            // WriteFullEndElement as WriteEndElement do not give <xxx></xxx> when onle enetering a Element with no string (valid XML BTW)
        if(GenerateSpbXmlHeader    == true) {
            xmlTextWriter.WriteEndDocument();
        }
        xmlTextWriter.Flush();
        // Shrinking the capacity to the written length makes GetBuffer below return exactly the
        // written bytes, with no unused trailing zeros that would decode as '\0' characters.
        memStream.Capacity = (int) memStream.Length;
        xmlTextWriter.Close();
        // Decoded as UTF-8 to match the writer; no byte order mark was written, so none appears at
        // the start of the result.
        return Encoding.UTF8.GetString(memStream.GetBuffer());
    }
    
    /// <summary>
    /// Parses the XML into a new bag named by its root element, then merges it into an existing
    /// section with that name when allowed, adds it as a new section, or throws.
    /// </summary>
    public void SetSpbXmlAsSection(string path , string spbXml , bool allowMergeWithExistingSection, bool allowOverwriteExistingProperties){
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag   structuredPropertyBag = new StructuredPropertyBag();
            // Set before parsing, so every section built from the XML takes this bag's delimiter.
            structuredPropertyBag.PathDelimiter = PathDelimiter;
            structuredPropertyBag.SetSpbXml(spbXml);
            StructuredPropertyBag   oldStructuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[structuredPropertyBag.Name];
            if(oldStructuredPropertyBag != null) {
                if(allowMergeWithExistingSection == true) {
                    oldStructuredPropertyBag.InternalMerge(structuredPropertyBag , allowOverwriteExistingProperties);
                } else {
                    throw new ArgumentException(String.Format("Section <{0}> already exists on path <{1}> at Name:<{2}>" , structuredPropertyBag.Name , path , Name));
                }
            } else {
                // The parsed bag is attached directly without another copy, because nothing else
                // refers to it.
                containingStructuredPropertyBag.structuredPropertyBagHashtable.Add(structuredPropertyBag.Name , structuredPropertyBag);
                containingStructuredPropertyBag.SetIsDirty(true);
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}> at Name:<{1}>" , path , Name));
        }
    }

    /// <summary>
    /// The strict variant: an empty string is rejected before parsing, and an existing section with
    /// the parsed name throws rather than being merged.
    /// </summary>
    public void SetSpbXmlAsSection(string path , string spbXml) {
        if(spbXml.Length > 0) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                StructuredPropertyBag   structuredPropertyBag = new StructuredPropertyBag();
                structuredPropertyBag.PathDelimiter = PathDelimiter;
                structuredPropertyBag.SetSpbXml(spbXml);
                // Called with the empty path on the containing bag, so that bag is both the root
                // and the target. It copies the parsed bag once more and marks itself dirty.
                containingStructuredPropertyBag.SetStructuredPropertyBagAsSection(String.Empty , structuredPropertyBag);
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}>" , path));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid parameter" , new object[0]));
        }
    }
    
    /// <summary>
    /// Serializes one live section with this bag's formatting and declaration settings.
    /// </summary>
    public string SectionAsSpbXml(string path , string sectionName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            StructuredPropertyBag    structuredPropertyBag = (StructuredPropertyBag) containingStructuredPropertyBag.structuredPropertyBagHashtable[sectionName];
            if(structuredPropertyBag != null) {
                // These settings are written onto the live section and remain set on it after the
                // call.
                structuredPropertyBag.GenerateFormattedSpbXml = GenerateFormattedSpbXml;
                structuredPropertyBag.GenerateSpbXmlHeader    = GenerateSpbXmlHeader;
                return structuredPropertyBag.SpbXml();
            } else {
                throw new ArgumentException(String.Format("Section <{0}> does not exist on path <{1}>" , sectionName , path));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}>" , path));
        }
    }
    
    /// <summary>
    /// Reads a single property element, such as &lt;NTP_INT name="Port" value="80" /&gt;, and adds
    /// it to the bag that path names. A property that already exists under that name, case ignored,
    /// makes the decoder throw.
    /// </summary>
    public void SetSpbXmlAsProperty(string path , string singlePropertySpbXml) {
        if(singlePropertySpbXml.Length > 0) {
            StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
            if(containingStructuredPropertyBag != null) {
                // The Element context accepts the bare property element without any enclosing SPB
                // element.
                XmlTextReader           xmlTextReader = new XmlTextReader(singlePropertySpbXml , XmlNodeType.Element , null);
                xmlTextReader.Normalization       = false;
                xmlTextReader.XmlResolver         = null;
                xmlTextReader.WhitespaceHandling  = WhitespaceHandling.None;
                while(xmlTextReader.Read()) {
                    if(xmlTextReader.NodeType == XmlNodeType.Element) {
                        switch(xmlTextReader.Name) {
                            case ConstBooleanPropertyTypeElementStr: {
                                containingStructuredPropertyBag.DecodeAndInsertBooleanProperty(xmlTextReader);
                                break;
                            }
                            case ConstIntegerPropertyTypeElementStr: {
                                containingStructuredPropertyBag.DecodeAndInsertIntegerProperty(xmlTextReader);
                                break;
                            }
                            case ConstFloatingPointPropertyTypeElementStr: {
                                containingStructuredPropertyBag.DecodeAndInsertFloatingPointProperty(xmlTextReader);
                                break;
                            }
                            case ConstBinaryPropertyTypeElementStr: {
                                containingStructuredPropertyBag.DecodeAndInsertBinaryProperty(xmlTextReader);
                                break;
                            }
                            case ConstTextPropertyTypeElementStr: {
                                containingStructuredPropertyBag.DecodeAndInsertTextProperty(xmlTextReader);
                                break;
                            }
                            default: {
                                throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
                            }
                        }
                        // The bag is marked directly dirty, while the decoded property's own flag
                        // is set only when its name had to be sanitized.
                        containingStructuredPropertyBag.SetIsDirty(true);
                        // Only the first element is read; anything after it is ignored.
                        break;
                    }
                }
            } else {
                throw new ArgumentException(String.Format("Invalid path <{0}>" , path));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid parameter" , new object[0]));
        }
    }
    
    /// <summary>
    /// Writes one property element with no declaration and no indentation, because the writer keeps
    /// its default Formatting. SetSpbXmlAsProperty accepts the result.
    /// </summary>
    public string PropertyAsSpbXml(string path , string propertyName) {
        StructuredPropertyBag   containingStructuredPropertyBag = ContainedStructuredPropertyBag(path);
        if(containingStructuredPropertyBag != null) {
            BaseProperty            baseProperty = (BaseProperty) containingStructuredPropertyBag.propertyHashtable[propertyName];
            if(baseProperty != null) {
                MemoryStream        memStream = new MemoryStream(1024);
                XmlTextWriter       xmlTextWriter = new XmlTextWriter(memStream , new UTF8Encoding(false));
                // The same encoder that whole-tree output uses, so the element matches what
                // InternalGetSpbXml writes.
                EncodeProperty(baseProperty , xmlTextWriter);
                xmlTextWriter.Flush();
                // The same trimming as in SpbXml, so GetBuffer holds only the written bytes.
                memStream.Capacity = (int) memStream.Length;
                xmlTextWriter.Close();
                return Encoding.UTF8.GetString(memStream.GetBuffer());
            } else {
                throw new ArgumentException(String.Format("Property <{0}> does not exist on path <{1}>" , propertyName , path));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid path <{0}>" , path));
        }
    }
    
/* StructuredPropertyBag specific functions  ends here   ******************************************************************/






/* private functions  starts here ******************************************************************************************/
    
    private void InvalidateCache() {
        // Clears only the flag; the stale path and bag stay stored but are ignored until the next
        // successful lookup overwrites them.
        validCache = false;
    }
    
    /// <summary>
    /// Resolves a path relative to this bag and returns the bag it names, or null when any element
    /// is missing. For "a.b", it finds "a" here, asks "a" to resolve "b", and records "a.b" in this
    /// bag's cache while "a" records "b" in its own.
    /// </summary>
    private StructuredPropertyBag ContainedStructuredPropertyBag(string path) {
        // A hit needs the static switch on, a valid cache and the same path with case ignored,
        // matching how the dictionaries compare keys.
        if(CacheEnabled == true && validCache == true && String.Compare(path , cachedPath , ConstIgnoreCase , CultureInfo.InvariantCulture) == 0) {
            if(cachedStructuredPropertyBag != null) {
                return cachedStructuredPropertyBag;
            } else {
                // Should not happen
                InvalidateCache();
                throw new ArgumentException(String.Format("Internal Error (Inconsistent cache) Path:<{0}> at Name:<{1}>" , path , Name));
            }
        }
        // The empty path names this bag; it is cached like any other path.
        if(path.Length == 0) {
            validCache                  = true;
            cachedPath                  = String.Empty;
            cachedStructuredPropertyBag = this;
            return        this;
        } else {
            string      topLevelName;
            string      remainingPath;
            // The split result is not checked. A malformed path, such as ".a", yields an empty
            // top-level name that no key matches, so the lookup returns null.
            SplitPathFromTop(path , internalPathDelimiter , out topLevelName , out remainingPath);
            StructuredPropertyBag   subStructuredPropertyBag = (StructuredPropertyBag) structuredPropertyBagHashtable[topLevelName];
            if(subStructuredPropertyBag != null) {
                // The recursion works one path element per level, so a path with n elements visits
                // n bags.
                StructuredPropertyBag   containingStructuredPropertyBag = subStructuredPropertyBag.ContainedStructuredPropertyBag(remainingPath);
                if(containingStructuredPropertyBag != null) {
                    validCache                  = true;
                    cachedPath                  = path;
                    cachedStructuredPropertyBag = containingStructuredPropertyBag;
                    return containingStructuredPropertyBag;
                } else {
                    // A failed lookup returns null and leaves this bag's cache as it was.
                    return null;
                }
            } else {
                return null;
            }
        }
    }

    
    /// <summary>
    /// Merges another bag with the same name, compared case-insensitively, into this one. New
    /// properties and sections are added as copies, the sections carrying this bag's delimiter.
    /// Existing properties are replaced by copies only when overwriting is allowed. Sections with
    /// the same name are merged recursively. A name mismatch throws.
    /// </summary>
    private void InternalMerge(StructuredPropertyBag structuredPropertyBag , bool allowOverwriteExistingProperties) {
        // The names are compared ignoring case in the current culture; the callers pick the target
        // section by a case-insensitive key, so this normally passes.
        if(String.Compare(Name , structuredPropertyBag.Name , ConstIgnoreCase) == 0) {
            BaseProperty            baseProperty;
            foreach(DictionaryEntry otherBaseDictionaryEntry in structuredPropertyBag.propertyHashtable) {
                baseProperty = (BaseProperty) otherBaseDictionaryEntry.Value;
                // Contains ignores case, so the source's "Port" matches a stored "PORT". A
                // replaced entry then takes the source's spelling for both its key and its name.
                if(propertyHashtable.Contains(baseProperty.name) == true) {
                    if(allowOverwriteExistingProperties == true) {
                        propertyHashtable.Remove(baseProperty.name);
                        // No kind check is made: the copy replaces whatever kind was stored under
                        // that name, so an integer can replace a text property.
                        propertyHashtable.Add(baseProperty.name , baseProperty.Clone());
                        // The copied property starts clean, and this bag's direct flag records the
                        // change. When overwriting is not allowed, the existing property and all
                        // flags stay as they were.
                        SetIsDirty(true);
                    }
                } else {
                    propertyHashtable.Add(baseProperty.name , baseProperty.Clone());
                    SetIsDirty(true);
                }
            }
            StructuredPropertyBag   otherStructuredPropertyBag;
            StructuredPropertyBag   structuredPropertyBagWithThisName;
            foreach(DictionaryEntry otherBaseDictionaryEntry in structuredPropertyBag.structuredPropertyBagHashtable) {
                otherStructuredPropertyBag  = (StructuredPropertyBag) otherBaseDictionaryEntry.Value;
                // A sub-section found under the same name, case ignored, is merged recursively
                // with the same overwrite rule.
                if(structuredPropertyBagHashtable.Contains(otherStructuredPropertyBag.Name) == true) {
                    structuredPropertyBagWithThisName = (StructuredPropertyBag) structuredPropertyBagHashtable[otherStructuredPropertyBag.Name];
                    structuredPropertyBagWithThisName.InternalMerge(otherStructuredPropertyBag , allowOverwriteExistingProperties);
                } else {
                    // A missing sub-section is added as a deep copy, so the source tree stays
                    // independent of this one.
                    structuredPropertyBagWithThisName = otherStructuredPropertyBag.ContentAsStructuredPropertyBag();
                    structuredPropertyBagWithThisName.PathDelimiter = PathDelimiter;
                    structuredPropertyBagHashtable.Add(otherStructuredPropertyBag.Name , structuredPropertyBagWithThisName);
                    SetIsDirty(true);
                }
            }
        } else {
            throw new InvalidOperationException(String.Format("Invalid Merge Name: <{0}> with Name:<{1}>" , Name, structuredPropertyBag));
        }
    }


/* private functions  ends here ********************************************************************************************/

        

/* private SPB XML functions  starts here **********************************************************************************/
    
    private void InternalGetSpbXml(XmlTextWriter xmlTextWriter) {
        // Writes only this bag's content: sub-sections first, each as an SPB element with its own
        // content, then properties. The caller writes the enclosing element.
        if(xmlTextWriter.Formatting == Formatting.Indented) {
            if(structuredPropertyBagHashtable.Count > 0) {
                // SectionNames returns the sorted stored names, and each one finds its bag again
                // through the case-insensitive key.
                string[]                allSubStructuredPropertyNames = SectionNames(String.Empty);
                StructuredPropertyBag   subStructuredPropertyBag;
                foreach(string subNameStr in allSubStructuredPropertyNames) {
                    subStructuredPropertyBag = (StructuredPropertyBag) structuredPropertyBagHashtable[subNameStr];
                    xmlTextWriter.WriteStartElement(ConstStructuredPropertyBagElementStr);
                    xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , subStructuredPropertyBag.Name);
                    subStructuredPropertyBag.InternalGetSpbXml(xmlTextWriter);
                    xmlTextWriter.WriteFullEndElement();            // WriteFullEndElement as WriteEndElement do not give <xxx></xxx> when onle enetering a Element with no string (valid XML BTW)
                }
            }
            if(propertyHashtable.Count > 0) {
                // Groups properties by kind in enum order (Boolean, Integer, FloatingPoint,
                // Binary, Text), each group sorted by name, so formatted output does not depend on
                // insertion order.
                foreach(PropertyTypeEnu propertyType in Enum.GetValues(typeof(PropertyTypeEnu))) {
                    string[]                allSubPropertyNames = PropertyNamesByType(String.Empty , propertyType);
                    if(allSubPropertyNames.Length > 0) {
                        BaseProperty            subBaseProperty;
                        foreach(string subNameStr in allSubPropertyNames) {
                            subBaseProperty = (BaseProperty) propertyHashtable[subNameStr];
                            EncodeProperty(subBaseProperty , xmlTextWriter);
                        }
                    }
                }
            }
        } else {        // No "Formating" gives a much faster operation
            if(structuredPropertyBagHashtable.Count > 0) {
                StructuredPropertyBag   subStructuredPropertyBag;
                // Unformatted output follows the dictionary's enumeration order, so two bags with
                // the same content may produce different text.
                foreach(DictionaryEntry dictionaryEntry in structuredPropertyBagHashtable) {
                    subStructuredPropertyBag = (StructuredPropertyBag) dictionaryEntry.Value;
                    xmlTextWriter.WriteStartElement(ConstStructuredPropertyBagElementStr);
                    xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , subStructuredPropertyBag.Name);
                    subStructuredPropertyBag.InternalGetSpbXml(xmlTextWriter);
                    xmlTextWriter.WriteFullEndElement();            // WriteFullEndElement as WriteEndElement do not give <xxx></xxx> when onle enetering a Element with no string (valid XML BTW)
                }
            }
            // Properties come after every sub-section in this mode too.
            if(propertyHashtable.Count > 0) {
                BaseProperty            subBaseProperty;
                foreach(DictionaryEntry dictionaryEntry in propertyHashtable) {
                    subBaseProperty = (BaseProperty) dictionaryEntry.Value;
                    EncodeProperty(subBaseProperty , xmlTextWriter);
                }
            }
        }
    }
    
    /// <summary>
    /// Reads child elements until the closing SPB tag of the current section. Unknown element names
    /// are skipped. An end tag for anything other than an SPB element throws, so property elements
    /// must be empty elements, as EncodeProperty writes them. An empty SPB element has no closing
    /// tag and no children, so nothing is read for it.
    /// </summary>
    private void InternalSetSpbXml(XmlTextReader xmlTextReader) {
        // Without this return, reading on after <SPB name="x"/> would consume the parent's
        // following siblings and stop at the parent's closing tag as if it were this section's.
        if(xmlTextReader.IsEmptyElement == true) {
            return;
        }
        while(xmlTextReader.Read()) {
            switch(xmlTextReader.NodeType) {
            case XmlNodeType.Element: {
                switch(xmlTextReader.Name) {
                    case ConstStructuredPropertyBagElementStr: {
                        // The decoder recurses into the nested section, which reads up to its own
                        // closing tag, so this loop resumes after that section.
                        DecodeAndInsertStructuredPropertyBag(xmlTextReader);
                        break;
                    }
                    case ConstBooleanPropertyTypeElementStr: {
                        DecodeAndInsertBooleanProperty(xmlTextReader);
                        break;
                    }
                    case ConstIntegerPropertyTypeElementStr: {
                        DecodeAndInsertIntegerProperty(xmlTextReader);
                        break;
                    }
                    case ConstFloatingPointPropertyTypeElementStr: {
                        DecodeAndInsertFloatingPointProperty(xmlTextReader);
                        break;
                    }
                    case ConstBinaryPropertyTypeElementStr: {
                        DecodeAndInsertBinaryProperty(xmlTextReader);
                        break;
                    }
                    case ConstTextPropertyTypeElementStr: {
                        DecodeAndInsertTextProperty(xmlTextReader);
                        break;
                    }
                }
                break;
            }
            case XmlNodeType.EndElement: {
                // A closing SPB tag ends this section; any other closing tag is out of place.
                if(xmlTextReader.Name == ConstStructuredPropertyBagElementStr) {
                    return;
                } else {
                    throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
                }
            }
            default: {
                break;
            }
            }
        }
    }
    
    /// <summary>
    /// Builds a sub-section from an SPB element, reads its content recursively and adds it under
    /// this bag.
    /// </summary>
    private void DecodeAndInsertStructuredPropertyBag(XmlTextReader xmlTextReader) {
        if(xmlTextReader.AttributeCount >= 1) {
            bool            isDirty = false;
            string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
            if(IsValidName(name) == false) {
                name    = MakeValidName(name);
                isDirty = true;                 // Due to "MakeValidName"
            }
            // A duplicate, case ignored, is rejected before any of its content is read.
            if(structuredPropertyBagHashtable.Contains(name) == false) {
                StructuredPropertyBag   structuredPropertyBag = new StructuredPropertyBag();
                structuredPropertyBag.PathDelimiter = PathDelimiter;
                structuredPropertyBag.Name = name;
                // Replaces the dirty mark left by the Name setter with whether the name had to be
                // sanitized; on the still-empty bag this touches only its own flag.
                structuredPropertyBag.SetIsDirty(isDirty);
                structuredPropertyBag.InternalSetSpbXml(xmlTextReader);
                // The section is added only after its content has been read, so a failure inside
                // it leaves this bag without the partial section.
                structuredPropertyBagHashtable.Add(name , structuredPropertyBag);
            } else {
                throw new ArgumentException(String.Format("Section <{0}> already exists" , name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
        }
    }

    /// <summary>
    /// Requires at least two attributes, then reads name and value by attribute name. A name that
    /// fails IsValidName is made valid and leaves the property dirty. The bag's own flag is not
    /// touched here.
    /// </summary>
    private void DecodeAndInsertBooleanProperty(XmlTextReader xmlTextReader) {        
        if(xmlTextReader.AttributeCount >= 2) {
            bool            isDirty = false;
            string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
            if(IsValidName(name) == false) {
                name    = MakeValidName(name);
                isDirty = true;                 // Due to "MakeValidName"
            }
            string          valueStr = xmlTextReader.GetAttribute(ConstValueAttributeNameStr);
            // An empty value is rejected with the line and position; XmlConvert.ToBoolean accepts
            // "true", "false", "1" and "0".
            if(valueStr != String.Empty) {
                if(propertyHashtable.Contains(name) == false) {
                    // Parsed after the duplicate check, so a duplicate is reported as such even
                    // when its value is malformed.
                    bool                    concreteValue = XmlConvert.ToBoolean(valueStr);
                    BooleanProperty         booleanProperty = new BooleanProperty(name , concreteValue);
                    booleanProperty.dirty = isDirty;
                    propertyHashtable.Add(name , booleanProperty);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists" , name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
        }
    }
    
    /// <summary>
    /// Follows the same steps as the boolean decoder, with an int value.
    /// </summary>
    private void DecodeAndInsertIntegerProperty(XmlTextReader xmlTextReader) {        
        if(xmlTextReader.AttributeCount >= 2) {
            bool            isDirty = false;
            string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
            if(IsValidName(name) == false) {
                name    = MakeValidName(name);
                isDirty = true;                 // Due to "MakeValidName"
            }
            string          valueStr = xmlTextReader.GetAttribute(ConstValueAttributeNameStr);
            if(valueStr != String.Empty) {
                if(propertyHashtable.Contains(name) == false) {
                    // XmlConvert.ToInt32 throws FormatException for text that is not an integer
                    // and OverflowException for values outside int, such as "2147483648".
                    int                     concreteValue = XmlConvert.ToInt32(valueStr);
                    IntegerProperty         integerProperty = new IntegerProperty(name , concreteValue);
                    integerProperty.dirty = isDirty;
                    propertyHashtable.Add(name , integerProperty);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists" , name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
        }
    }

    /// <summary>
    /// Follows the same steps as the boolean decoder, with a double value.
    /// </summary>
    private void DecodeAndInsertFloatingPointProperty(XmlTextReader xmlTextReader) {        
        if(xmlTextReader.AttributeCount >= 2) {
            bool            isDirty = false;
            string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
            if(IsValidName(name) == false) {
                name    = MakeValidName(name);
                isDirty = true;                 // Due to "MakeValidName"
            }
            string          valueStr = xmlTextReader.GetAttribute(ConstValueAttributeNameStr);
            if(valueStr != String.Empty) {
                if(propertyHashtable.Contains(name) == false) {
                    double                      concreteValue = XmlConvert.ToDouble(valueStr);
                    FloatingPointProperty       floatingPointProperty = new FloatingPointProperty(name , concreteValue);
                    floatingPointProperty.dirty = isDirty;
                    propertyHashtable.Add(name , floatingPointProperty);
                } else {
                    throw new ArgumentException(String.Format("Property <{0}> already exists" , name));
                }
            } else {
                throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
        }
    }

    /// <summary>
    /// Unlike the numeric decoders, an empty value is allowed and reads back as an empty array.
    /// </summary>
    private void DecodeAndInsertBinaryProperty(XmlTextReader xmlTextReader) {        
        if(xmlTextReader.AttributeCount >= 2) {
            bool            isDirty = false;
            string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
            if(IsValidName(name) == false) {
                name    = MakeValidName(name);
                isDirty = true;                 // Due to "MakeValidName"
            }
            string          valueStr = xmlTextReader.GetAttribute(ConstValueAttributeNameStr);
            if(propertyHashtable.Contains(name) == false) {
                // Invalid Base64 text makes Convert.FromBase64String throw FormatException.
                byte[]                  concreteValue = Convert.FromBase64String(valueStr);
                BinaryProperty          binaryProperty = new BinaryProperty(name , concreteValue);
                binaryProperty.dirty = isDirty;
                propertyHashtable.Add(name , binaryProperty);
            } else {
                throw new ArgumentException(String.Format("Property <{0}> already exists" , name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
        }
    }

    /// <summary>
    /// An empty value is allowed and is stored as the empty string.
    /// </summary>
    private void DecodeAndInsertTextProperty(XmlTextReader xmlTextReader) {        
        if(xmlTextReader.AttributeCount >= 2) {
            bool            isDirty = false;
            string          name = xmlTextReader.GetAttribute(ConstNameAttributeNameStr);
            if(IsValidName(name) == false) {
                name    = MakeValidName(name);
                isDirty = true;                 // Due to "MakeValidName"
            }
            string          valueStr = xmlTextReader.GetAttribute(ConstValueAttributeNameStr);
            if(propertyHashtable.Contains(name) == false) {
                // The value is stored as the reader returns it, without any parsing.
                TextProperty            textProperty = new TextProperty(name , valueStr);
                textProperty.dirty = isDirty;
                propertyHashtable.Add(name , textProperty);
            } else {
                throw new ArgumentException(String.Format("Property <{0}> already exists" , name));
            }
        } else {
            throw new ArgumentException(String.Format("Invalid format at line:{0} pos:{1}" , xmlTextReader.LineNumber , xmlTextReader.LinePosition));
        }
    }

    /// <summary>
    /// Writes one element per property with a name and a value attribute. An element with only
    /// attributes is closed as a self-closing tag, which InternalSetSpbXml depends on because it
    /// rejects separate closing tags for property elements.
    /// </summary>
    private void EncodeProperty(BaseProperty baseProperty , XmlTextWriter xmlTextWriter) {
        if(baseProperty.GetType() == typeof(BooleanProperty)) {
            BooleanProperty         booleanProperty = (BooleanProperty) baseProperty;
            xmlTextWriter.WriteStartElement(ConstBooleanPropertyTypeElementStr);
            xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , booleanProperty.name);
            // XmlConvert.ToString writes "true" or "false", which XmlConvert.ToBoolean reads back.
            xmlTextWriter.WriteAttributeString(ConstValueAttributeNameStr , XmlConvert.ToString(booleanProperty.propertyValue));
            xmlTextWriter.WriteEndElement();
        } else if(baseProperty.GetType() == typeof(IntegerProperty)) {
            IntegerProperty         integerProperty = (IntegerProperty) baseProperty;
            xmlTextWriter.WriteStartElement(ConstIntegerPropertyTypeElementStr);
            xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , integerProperty.name);
            xmlTextWriter.WriteAttributeString(ConstValueAttributeNameStr , XmlConvert.ToString(integerProperty.propertyValue));
            xmlTextWriter.WriteEndElement();
        } else if(baseProperty.GetType() == typeof(FloatingPointProperty)) {
            FloatingPointProperty   floatingPointProperty = (FloatingPointProperty) baseProperty;
            xmlTextWriter.WriteStartElement(ConstFloatingPointPropertyTypeElementStr);
            xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , floatingPointProperty.name);
            xmlTextWriter.WriteAttributeString(ConstValueAttributeNameStr , XmlConvert.ToString(floatingPointProperty.propertyValue));
            xmlTextWriter.WriteEndElement();
        } else if(baseProperty.GetType() == typeof(BinaryProperty)) {
            BinaryProperty          binaryProperty = (BinaryProperty) baseProperty;
            xmlTextWriter.WriteStartElement(ConstBinaryPropertyTypeElementStr);
            xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , binaryProperty.name);
            // Base64 keeps raw bytes safe to store inside an XML attribute. A null array is written
            // as an empty value, which reads back as an empty array.
            if(binaryProperty.propertyValue != null) {
                // Encodes the whole array; DecodeAndInsertBinaryProperty turns the text back into
                // the same bytes.
                xmlTextWriter.WriteAttributeString(ConstValueAttributeNameStr , Convert.ToBase64String(binaryProperty.propertyValue , 0 , binaryProperty.propertyValue.Length));
            } else {
                xmlTextWriter.WriteAttributeString(ConstValueAttributeNameStr , String.Empty);
            }
            xmlTextWriter.WriteEndElement();
        } else if(baseProperty.GetType() == typeof(TextProperty)) {
            TextProperty            textProperty = (TextProperty) baseProperty;
            xmlTextWriter.WriteStartElement(ConstTextPropertyTypeElementStr);
            xmlTextWriter.WriteAttributeString(ConstNameAttributeNameStr , textProperty.name);
            // Written as-is; the writer escapes characters such as quotes, '<' and '&' inside the
            // attribute value.
            xmlTextWriter.WriteAttributeString(ConstValueAttributeNameStr , textProperty.propertyValue);
            xmlTextWriter.WriteEndElement();
        } else {
            throw new ArgumentException(String.Format("Unknown type for property <{0}>" , baseProperty.name));
        }
    }
    
/* private SPB XML functions  ends here ************************************************************************************/

}
}
