/*
 * Turns parsed DRF type-tree nodes into LON field objects, recursing through structures, unions
 * and arrays. While it does so, it records importable type definitions for numeric, string,
 * bitfield and enumeration-reference fields. CreateField is the entry point: it loads the unit
 * conversion map once, maps the raw unit text to an NSP unit code, then dispatches on the node's
 * field type to a private builder, and the container builders call back into CreateField for their
 * children. The builders share static state, namely the unit map and the ImportableTypes list,
 * which must be assigned before the first call; several builders also register property-type names
 * in FieldCache. Every builder returns a clone of what it built.
 */
namespace MELSALIO.WorkStation.Lon.DrfImporterOld.Factories
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Xml;
    using Format;
    using LonTypesLibrary.Types;
    using Otm;

    using MELSALIO.WorkStation.Lon.DrfImporterOld.TypesImporter;
    using MELSALIO.WorkStation.Lon.DrfWrapper;

    /// <summary>
    /// Contains elements for creating fields for LONPoint handling.
    /// </summary>
    public static class FieldFactory
    {
        /// <summary>
        /// Maps lowercased unit names from the conversion file to lowercased NSP unit codes. Being
        /// static, it is filled by ReadUnitFile and shared by all later CreateField calls; only the
        /// first entry read for a unit name is kept.
        /// </summary>
        private static readonly Dictionary<string, string> MUnitMap = new Dictionary<string, string>();

        /// <summary>
        /// Receives the importable property types, numerics, strings and enumeration references
        /// created while fields are built. It has no default value, so a caller must assign a list
        /// before CreateField reaches a builder that adds to it; nothing in this class clears it
        /// between imports.
        /// </summary>
        public static IList<IImportableType> ImportableTypes
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the field tree.
        /// </summary>
        /// <param name="nodeParser">
        /// The XML tree.
        /// </param>
        /// <param name="name">
        /// Application member name as index used in selector table
        /// </param>
        /// <param name="description">
        /// The description.
        /// </param>
        /// <param name="unit">
        /// The unit.
        /// </param>
        /// <param name="progId">
        /// The unique identifier.
        /// </param>
        /// <param name="scope">
        /// The scope.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <returns>
        /// Returns a field.
        /// </returns>
        public static Field CreateField(Catalog catalog, Nvt nvt, TreeNodeParser nodeParser, string name, string description, string unit, ProgramId progId, UInt16 scope, int offset)
        {
            // Delegates with createType set to true, so the field's importable types are
            // registered; CreateArray calls the other overload with false for every element after
            // the first.
            return CreateField(catalog, nvt, nodeParser, name, description, unit, progId, scope, offset, true);
        }

        /// <summary>
        /// Gets the field tree.
        /// </summary>
        /// <param name="nodeParser">
        /// The XML tree.
        /// </param>
        /// <param name="name">
        /// Application member name as index used in selector table
        /// </param>
        /// <param name="description">
        /// The description.
        /// </param>
        /// <param name="unit">
        /// The unit.
        /// </param>
        /// <param name="progId">
        /// The unique identifier.
        /// </param>
        /// <param name="scope">
        /// The scope.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <param name="createType">Whether type should be created in fieldcache or not.</param>
        /// <returns>
        /// Returns a field.
        /// </returns>
        public static Field CreateField(Catalog catalog, Nvt nvt, TreeNodeParser nodeParser, string name, string description, string unit, ProgramId progId, UInt16 scope, int offset, bool createType)
        {
            // The map is loaded only while it is still empty; then the unit is converted to an NSP
            // code. A null or unmapped unit becomes an empty string, which matters later because
            // CreateNumeric takes its floating-point path whenever the unit is non-empty.
            ReadUnitFile();
            unit = FindNspUnitCode(unit);
            FieldInformation fs = new FieldInformation(nvt, nodeParser.fieldType, name, description, unit, offset);

            // In some cases, the type will be "misleadingly" defined as a char, whereas the char is actually defined as a numeric. This limited test will not catch all cases...
            if (nodeParser.fieldType == DrfFieldType.Char || nodeParser.fieldType == DrfFieldType.Uchar)
            {
                // A char or uchar that FormatManager reports as numeric for this program id, type
                // name and member name is built as an 8-bit integer instead of a one-character
                // string. Char is passed on as Signed16 and Uchar as Unsigned16, which
                // CreateCharAsNumeric uses only to choose the range -128..127 or 0..255. This path
                // registers types whatever createType says.
                if (FormatManager.IsNumeric(progId.Id, nvt.Name, name))
                {
                    DrfFieldType numericType = (nodeParser.fieldType == DrfFieldType.Char) ? DrfFieldType.Signed16 : DrfFieldType.Unsigned16;
                    var numericFs = new FieldInformation(nvt, numericType, name, description, unit, offset);
                    return CreateCharAsNumeric(numericFs);
                }
            }

            // The third argument to CreateNumeric, its bitSize, is 8 for Signed16 and Unsigned16,
            // 16 for Signed32 and Unsigned32, 32 for Signed, Unsigned and Float, and 64 for
            // DoubleFloat. Each cast assumes the parser subtype matches the field type.
            // Structures, unions, enumerations, arrays and references ignore createType, and any
            // other field type throws ArgumentException.
            switch (nodeParser.fieldType)
            {
                case DrfFieldType.Signed16:
                case DrfFieldType.Unsigned16:
                    return CreateNumeric((NumericNodeParser)nodeParser, fs, 8, createType);

                case DrfFieldType.Signed32:
                case DrfFieldType.Unsigned32:
                    return CreateNumeric((NumericNodeParser)nodeParser, fs, 16, createType);

                case DrfFieldType.Signed:
                case DrfFieldType.Unsigned:
                case DrfFieldType.Float:
                    return CreateNumeric((NumericNodeParser)nodeParser, fs, 32, createType);

                case DrfFieldType.DoubleFloat:
                    return CreateNumeric((NumericNodeParser)nodeParser, fs, 64, createType);

                case DrfFieldType.Char:
                case DrfFieldType.Uchar:
                    return CreateString(fs, 1, createType);

                case DrfFieldType.Struct:
                case DrfFieldType.Union:
                    return CreateContainer(catalog, (StructUnionNodeParser)nodeParser, nvt, fs, progId, scope);

                case DrfFieldType.Enumeration:
                    return CreateEnumeration(catalog, (EnumNodeParser)nodeParser, fs);

                case DrfFieldType.Array:
                    return CreateArray(catalog, (ArrayNodeParser)nodeParser, nvt, fs, progId, scope);

                case DrfFieldType.Bitfield:
                    return CreateBitfield((BitfieldNodeParser)nodeParser, fs, createType);

                case DrfFieldType.Reference:
                    return CreateReference((ReferenceNodeParser)nodeParser, fs);

                default:
                    throw new ArgumentException("wrong nvt type!");
            }
        }

        /// <summary>
        /// Builds a LonStructure or a Union from the node's child parsers in order. Where bitfield
        /// positions leave a gap, it inserts hidden filler bitfields, and it gives every child a
        /// name that is unique within this container. Children are built through CreateField with
        /// createType true, while the container itself is not added to ImportableTypes.
        /// </summary>
        private static Field CreateContainer(Catalog catalog, StructUnionNodeParser nodeParser, Nvt nvt, FieldInformation fs, ProgramId progId, ushort scope)
        {
            Container container;

            if (DrfFieldType.Struct == fs.FieldType)
            {
                container = new LonStructure(fs.Name, fs.Description, string.Empty);
            }
            else
            {
                container = new Union(fs.Name, fs.Description, string.Empty);
            }

            // Holds the names already used in this container, including generated "noname"
            // fillers, so that GenerateUniqueName can suffix duplicates.
            Dictionary<string, string> namesInContainer = new Dictionary<string, string>();

            // track mask bit usage so we don't try to define hidden fields for
            // bits already defined by other bitfields
            UInt16 maskUsed = 0;
            // lastMask holds the previous bitfield's size, so (maskUsed + lastMask) % 8 is the bit
            // position where the next bitfield is expected. Both start at 0, so a first bitfield
            // that does not start at bit 0 also gets a filler. Only bitfields update them; a
            // non-bitfield member in between does not reset them.
            UInt16 lastMask = 0;

            for (int i = 0; i < nodeParser.numFields; i++)
            {
                TreeNodeParser field = nodeParser.fields[i];

                string fieldName;

                if (field.fieldType == DrfFieldType.Bitfield)
                {
                    // check NuLONROM issue: gaps in the bitfield sequence--define the missing bits as a "hidden" field
                    BitfieldNodeParser bfNode = (BitfieldNodeParser)field;
                    // Example: a previous bitfield at bitOffset 0 with size 3 gives an expected
                    // position of 3. A next bitfield at bitOffset 5 makes hiddenStart 3 and
                    // adjusted 5 - 3 = 2, so a 2-bit filler from bit 3 is added at the same byte
                    // offset. If the next bitfield were at bitOffset 1 with hiddenStart 6,
                    // adjusted becomes 8 - 6 = 2 and the filler's byte offset is one less than the
                    // bitfield's.
                    if ((maskUsed + lastMask) % 8 != bfNode.bitOffset)
                    {
                        UInt32 adjusted;
                        int adjustedOffset;
                        byte hiddenStart = (byte)((maskUsed + lastMask) % 8);
                        adjustedOffset = bfNode.offset;
                        if (bfNode.bitOffset > hiddenStart)
                        {
                            adjusted = (byte)(bfNode.bitOffset - hiddenStart);
                        }
                        else
                        {
                            adjusted = (byte)(8 - hiddenStart);
                            adjustedOffset--;
                        }

                        fieldName = GenerateUniqueName(namesInContainer, "noname");

                        FieldInformation hiddenfs = new FieldInformation(
                            nvt,
                            field.fieldType,
                            fieldName,
                            "No Name",
                            string.Empty,
                            adjustedOffset);

                        // The filler's maximum is the all-ones value of its width, for example (1
                        // << 2) - 1 = 3 for two bits.
                        uint hiddenMask = (UInt32)((1 << (int)adjusted) - 1);

                        // The filler gets minimum 0 and scale factors 1, 0, 0, and it takes its
                        // signedness from the bitfield that follows it. It registers its types and
                        // is marked hidden.
                        Field hiddenField = CreateBitfield(
                            hiddenfs,
                            (byte)adjusted,
                            hiddenStart,
                            bfNode.bitSigned,
                            0,
                            hiddenMask,
                            1,
                            0,
                            0,
                            true,
                            true);
                        container.AddField(hiddenField);
                    }

                    // save the dummy mask bit offset and size until the next time around
                    maskUsed = bfNode.bitOffset;
                    lastMask = bfNode.bfSize;
                }

                // Name, comment and unit text come from the DRF resources by index and selector
                // for this program id and scope. An empty name falls back to the parser's own
                // name, and an empty description falls back to the resolved name.
                string realFieldName = DrfHelper.GetResource(
                    progId, 
                    scope, 
                    (ulong)field.nameIndex, 
                    (ushort)field.nameSel);
                string fieldDescription = DrfHelper.GetResource(
                    progId,
                    scope,
                    (ulong)field.commentIndex,
                    (ushort)field.commentSel);
                string fieldUnit = DrfHelper.GetResource(
                    progId,
                    scope,
                    (ulong)field.unitIndex,
                    (ushort)field.unitSel);

                if (string.IsNullOrEmpty(realFieldName))
                {
                    realFieldName = field.name;
                }

                if (string.IsNullOrEmpty(fieldDescription))
                {
                    fieldDescription = realFieldName;
                }

                // The unique name is chosen before the recursive call, so the child is built under
                // its final name; the child keeps the byte offset stored in its own parser.
                fieldName = GenerateUniqueName(namesInContainer, realFieldName);

                Field fld = CreateField(catalog, nvt, field, fieldName, fieldDescription, fieldUnit, progId, scope, (int)field.offset);

                container.AddField(fld);
            }

            // Do not import containers, hence we just return here
            return (Field)container.Clone();
        }

        /// <summary>
        /// Returns name unchanged if it is unused; otherwise it appends " 1", " 2" and so on until
        /// a free name is found, then records the result. Example: adding "Value" three times
        /// yields "Value", "Value 1" and "Value 2".
        /// </summary>
        private static string GenerateUniqueName(Dictionary<string, string> namesInContainer, string name)
        {
            string retVal = name;
            int i = 1;

            while (namesInContainer.ContainsKey(retVal))
            {
                // Generate new name.
                retVal = name;
                retVal += " " + i;
                i++;
            }

            namesInContainer.Add(retVal, retVal);
            return retVal;
        }

        /// <summary>
        /// Builds a LonString of length characters, length * 8 bits wide, with the node's field
        /// type mapped to an NSP type. It is reached for a single char (length 1) and for char
        /// arrays that CreateArray converts, where length is the element count.
        /// </summary>
        private static Field CreateString(FieldInformation fs, int length, bool createType = true)
        {
            LonString lonString = new LonString(NetworkTypeAdapter.ToNspType(fs.FieldType), length * 8, string.Empty);

            // The length text serves as the maximum for both Transfer and the property type;
            // Transfer receives an empty minimum, whereas the property type receives "0".
            string lengthAsString = length.ToString(CultureInfo.InvariantCulture);

            fs.Transfer(lonString, "system.pt.String", string.Empty, lengthAsString, 1, 0, 0, false, string.Empty, 0);

            // The property type is added first, then its name is mapped in FieldCache to the
            // string's type name, then the ImportableString entry follows. With createType false,
            // none of these are registered and only the clone is returned.
            if (createType)
            {
                // Create a new type, as we need to override min and max
                ImportablePropertyType importablePropertyType = new ImportablePropertyType(
                lonString,
                "system.pt.String",
                "0",
                lengthAsString,
                false,
                string.Empty);

                ImportableTypes.Add(importablePropertyType);
                FieldCache.AddPropertyType(lonString.TypeName, importablePropertyType.Name);
                ImportableTypes.Add(new ImportableString(lonString.Name, lonString));
            }

            return (Field)lonString.Clone();
        }
        
        /// <summary>
        /// fs carries Signed16 or Unsigned16 from CreateField; only Signed16 switches to the signed
        /// range, and anything else keeps 0..255. The integer is always 8 bits wide with scale 1,
        /// 0, 0 and no invalid value, and GetBaseType gives it SignedShort or UnsignedShort.
        /// </summary>
        private static Field CreateCharAsNumeric(FieldInformation fs)
        {
            DrfFieldType adjustedFieldType = DrfFieldType.Unsigned16;
            int minVal = 0;
            int maxVal = 255;

            if (fs.FieldType == DrfFieldType.Signed16)
            {
                adjustedFieldType = DrfFieldType.Signed16;
                minVal = -128;
                maxVal = 127;
            }

            LonInteger lonNumeric = new LonInteger("lon.types.Integer", NetworkTypeAdapter.ToNspType(adjustedFieldType), 8, 1, 0, 0, minVal, maxVal, false, 0, string.Empty);
            string tempMinValid = minVal.ToString(CultureInfo.InvariantCulture);
            string tempMaxValid = maxVal.ToString(CultureInfo.InvariantCulture);
            lonNumeric.Unit = fs.Unit;

            // Transfer receives "0" as the invalid-value text and false for its presence.
            fs.Transfer(lonNumeric, GetBaseType(adjustedFieldType, 0, string.Empty), tempMinValid, tempMaxValid, 1, 0, 0, false, "0", 0);

            // Create new types, as we need to override min and max
            ImportablePropertyType importablePropertyType = new ImportablePropertyType(
                lonNumeric,
                GetBaseType(adjustedFieldType, 0, string.Empty),
                tempMinValid,
                tempMaxValid,
                false,
                "0");
            // This builder has no createType switch, so the property type, its FieldCache mapping
            // and an ImportableNumeric<int> flagged true are always added.
            ImportableTypes.Add(importablePropertyType);
            string propertyType = importablePropertyType.Name;
            FieldCache.AddPropertyType(lonNumeric.TypeName, propertyType);

            ImportableTypes.Add(new ImportableNumeric<int>(lonNumeric.Name, lonNumeric, true));

            return (Field)lonNumeric.Clone();
        }

        /// <summary>
        /// Chooses the base property type name for a field. A negative b (callers pass scaleB) or
        /// any non-empty unit forces "lon.pt.nvt.Float" whatever the field type, which matches the
        /// floating-point path in CreateNumeric. isSigned only affects bitfields. Structures,
        /// unions, arrays and any other unlisted type throw ArgumentException.
        /// </summary>
        private static string GetBaseType(DrfFieldType fieldType, int b, string unit, bool isSigned = true)
        {
            if (b < 0 || !string.IsNullOrEmpty(unit))
            {
                return "lon.pt.nvt.Float";
            }

            switch (fieldType)
            {
                case DrfFieldType.Char:
                    return "lon.pt.nvt.SignedChar";
                case DrfFieldType.Uchar:
                    return "lon.pt.nvt.UnsignedChar";
                case DrfFieldType.Signed16:
                    return "lon.pt.nvt.SignedShort";
                case DrfFieldType.Unsigned16:
                    return "lon.pt.nvt.UnsignedShort";
                case DrfFieldType.Signed32:
                    return "lon.pt.nvt.SignedLong";
                case DrfFieldType.Unsigned32:
                    return "lon.pt.nvt.UnsignedLong";
                case DrfFieldType.Enumeration:
                    return "lon.pt.nvt.Enumeration";
                case DrfFieldType.Bitfield:
                    if (!isSigned)
                    {
                        return "lon.pt.nvt.UnsignedBitfield";
                    }
                    else
                    {
                        return "lon.pt.nvt.SignedBitfield";
                    }

                case DrfFieldType.Float:
                    return "lon.pt.nvt.Float";
                case DrfFieldType.Signed:
                    return "lon.pt.nvt.SignedQuad";
                case DrfFieldType.Reference:
                    return "lon.pt.nvt.Reference";
                case DrfFieldType.Unsigned:
                    return "lon.pt.nvt.UnsignedQuad";
                case DrfFieldType.DoubleFloat:
                    return "lon.pt.nvt.DoubleFloat";
                default:
                    throw new ArgumentException("Unsopperted field type");
            }
        }

        /// <summary>
        /// Has three paths. Float or DoubleFloat, a negative scaleB, or a non-empty unit produce a
        /// LonDouble; failing those, Unsigned produces an UnsignedInteger and every remaining type
        /// produces a LonInteger. Each path puts min at or below max, writes the limits into the
        /// new object, passes them as text to Transfer and, with createType, registers an
        /// ImportableNumeric.
        /// </summary>
        private static Field CreateNumeric(NumericNodeParser nodeParser, FieldInformation fs, int bitSize, bool createType = true)
        {
            if (((DrfFieldType.Float == fs.FieldType) || (DrfFieldType.DoubleFloat == fs.FieldType)) || (nodeParser.scaleB < 0) || !string.IsNullOrEmpty(fs.Unit))
            {
                double doublemininval = 0;
                double doublemaxinval = 0;
                double doubleinvalval = 0;

                // Float and DoubleFloat read their limits from the float-specific parser subtypes,
                // so the node must be a FloatNodeParser or DoubleFloatNodeParser; their invalid
                // value stays 0. Other types on this path, such as Signed16 with a unit, have
                // their integer limits scaled by scaleA, scaleB and scaleC, as uint for Unsigned
                // and as double otherwise.
                if (DrfFieldType.Float == fs.FieldType)
                {
                    FloatNodeParser floatNodeParser = (FloatNodeParser)nodeParser;
                    doublemininval = floatNodeParser.pMinValid;
                    doublemaxinval = floatNodeParser.pMaxValid;
                }
                else if (DrfFieldType.DoubleFloat == fs.FieldType)
                {
                    DoubleFloatNodeParser doubleFloatNodeParser = (DoubleFloatNodeParser)nodeParser;
                    doublemininval = doubleFloatNodeParser.pMinValid;
                    doublemaxinval = doubleFloatNodeParser.pMaxValid;
                }
                else if (DrfFieldType.Unsigned == fs.FieldType)
                {
                    int minInt = nodeParser.minValid;
                    int maxInt = nodeParser.maxValid;
                    int invalInt = nodeParser.invalidValue;
                    uint scaledUMin = Numeric<uint>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, minInt);
                    uint scaledUMax = Numeric<uint>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, maxInt);
                    uint scaledUInval = Numeric<uint>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, invalInt);
                    doublemininval = scaledUMin;
                    doublemaxinval = scaledUMax;
                    doubleinvalval = scaledUInval;
                }
                else
                {
                    doublemininval = Numeric<double>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, nodeParser.minValid);
                    doublemaxinval = Numeric<double>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, nodeParser.maxValid);
                    doubleinvalval = Numeric<double>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, nodeParser.invalidValue);
                }

                // anyLimitsSet is true only when both limits are exactly 0.0. In that case no
                // property type is added and the ImportableNumeric is flagged false; any other
                // pair, such as 0 and 100, adds a property type and flags it true.
                bool anyLimitsSet = doublemininval == 0.0 && doublemaxinval == 0.0;

                // Swaps reversed limits, so limits arriving as 50 and -10 are stored as -10 and
                // 50.
                if (doublemininval > doublemaxinval)
                {
                    var tempValue = doublemininval;
                    doublemininval = doublemaxinval;
                    doublemaxinval = tempValue;
                }

                LonDouble lonNumeric = new LonDouble(
                    "lon.types.Float",
                    NetworkTypeAdapter.ToNspType(fs.FieldType),
                    bitSize,
                    nodeParser.scaleA,
                    nodeParser.scaleB,
                    nodeParser.scaleC,
                    doublemininval,
                    doublemaxinval,
                    nodeParser.invalidValuePresent,
                    doubleinvalval,
                    string.Empty);
                // Limits and invalid value are passed as hexadecimal text of their 32-bit float
                // form, even for DoubleFloat. A double beyond float precision is therefore rounded
                // in this text, while the LonDouble keeps the double values.
                var tempMinValid = HexStringConverter.To32BitsHexString("0x", (float)doublemininval);
                var tempMaxValid = HexStringConverter.To32BitsHexString("0x", (float)doublemaxinval);
                var invalidValid = HexStringConverter.To32BitsHexString("0x", (float)doubleinvalval);
                lonNumeric.Unit = fs.Unit;
                // GetBaseType returns Float here for any negative scaleB or non-empty unit;
                // otherwise it returns Float or DoubleFloat for the two floating types.
                fs.Transfer(lonNumeric, GetBaseType(fs.FieldType, nodeParser.scaleB, fs.Unit), tempMinValid, tempMaxValid, nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, nodeParser.invalidValuePresent, invalidValid, 0);

                // With createType false, neither the property type nor the
                // ImportableNumeric<double> is added, but the clone is still returned.
                if (createType)
                {
                    if (!anyLimitsSet)
                    {
                        // Create a new type, as we need to override min and max and likely scale A, B and C
                        ImportablePropertyType importablePropertyType = new ImportablePropertyType(
                        lonNumeric,
                        GetBaseType(fs.FieldType, nodeParser.scaleB, fs.Unit),
                        tempMinValid,
                        tempMaxValid,
                        nodeParser.invalidValuePresent,
                        invalidValid);
                        ImportableTypes.Add(importablePropertyType);
                        string propertyType = importablePropertyType.Name;
                        FieldCache.AddPropertyType(lonNumeric.TypeName, propertyType);
                    }

                    ImportableTypes.Add(new ImportableNumeric<double>(lonNumeric.Name, lonNumeric, !anyLimitsSet));
                }

                return (Field)lonNumeric.Clone();
            }
            else if (DrfFieldType.Unsigned == fs.FieldType)
            {
                // Unsigned with a non-negative scaleB and no unit: the limits and invalid value
                // are scaled as uint.
                int minInt = nodeParser.minValid;
                int maxInt = nodeParser.maxValid;
                int invalInt = nodeParser.invalidValue;
                uint scaledUMin = Numeric<uint>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, minInt);
                uint scaledUMax = Numeric<uint>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, maxInt);
                uint scaledUInval = Numeric<uint>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, invalInt);
                // anyLimitsSet is fixed at false here, so the checks below depend only on
                // invalidValuePresent, and a property type is always created when createType is
                // true.
                bool anyLimitsSet = false;

                if (scaledUMin > scaledUMax)
                {
                    uint tempValue = scaledUMin;
                    scaledUMin = scaledUMax;
                    scaledUMax = tempValue;
                }

                // When an invalid value is present and lies outside the range, the range is
                // widened to include it. Example: min 0, max 100 and invalid 255 give max 255; a
                // range of 10..100 with invalid 0 gives min 0.
                if (nodeParser.invalidValuePresent && !anyLimitsSet && scaledUInval < scaledUMin)
                {
                    scaledUMin = scaledUInval;
                }

                if (nodeParser.invalidValuePresent && !anyLimitsSet && scaledUInval > scaledUMax)
                {
                    scaledUMax = scaledUInval;
                }

                UnsignedInteger lonNumeric = new UnsignedInteger(
                    "lon.types.Integer",
                    NetworkTypeAdapter.ToNspType(fs.FieldType),
                    bitSize,
                    nodeParser.scaleA,
                    nodeParser.scaleB,
                    nodeParser.scaleC,
                    scaledUMin,
                    scaledUMax,
                    nodeParser.invalidValuePresent,
                    scaledUInval,
                    string.Empty);
                // Unsigned limits are passed as invariant decimal text, not hexadecimal.
                var tempMinValid = scaledUMin.ToString(CultureInfo.InvariantCulture);
                var tempMaxValid = scaledUMax.ToString(CultureInfo.InvariantCulture);
                var invalidValid = scaledUInval.ToString(CultureInfo.InvariantCulture);
                lonNumeric.Unit = fs.Unit;

                fs.Transfer(
                    lonNumeric,
                    GetBaseType(fs.FieldType, nodeParser.scaleB, string.Empty),
                    tempMinValid,
                    tempMaxValid,
                    nodeParser.scaleA,
                    nodeParser.scaleB,
                    nodeParser.scaleC,
                    nodeParser.invalidValuePresent,
                    invalidValid,
                    0);

                if (createType)
                {
                    if (!anyLimitsSet)
                    {
                        // Create a new type, as we need to override min and max and likely scale A, B and C
                        ImportablePropertyType importablePropertyType = new ImportablePropertyType(
                            lonNumeric,
                            GetBaseType(fs.FieldType, nodeParser.scaleB, string.Empty),
                            tempMinValid,
                            tempMaxValid,
                            nodeParser.invalidValuePresent,
                            invalidValid);
                        ImportableTypes.Add(importablePropertyType);
                        string propertyType = importablePropertyType.Name;
                        FieldCache.AddPropertyType(lonNumeric.TypeName, propertyType);
                    }

                    ImportableTypes.Add(new ImportableNumeric<uint>(lonNumeric.Name, lonNumeric, !anyLimitsSet));
                }

                return (Field)lonNumeric.Clone();
            }
            else
            {
                // The remaining types (Signed16, Unsigned16, Signed32, Unsigned32 and Signed) are
                // scaled as int. Unlike in the Unsigned path, the invalid value does not widen the
                // range here.
                int minInt = Numeric<int>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, nodeParser.minValid);
                int maxInt = Numeric<int>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, nodeParser.maxValid);
                int invalInt = Numeric<int>.Scale(nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, nodeParser.invalidValue);

                int fromInt = 0;
                bool anyLimitsSet = false;

                if (minInt > maxInt)
                {
                    fromInt = minInt;
                    minInt = maxInt;
                    maxInt = fromInt;
                }

                LonInteger lonNumeric = new LonInteger(
                    "lon.types.Integer",
                    NetworkTypeAdapter.ToNspType(fs.FieldType),
                    bitSize,
                    nodeParser.scaleA,
                    nodeParser.scaleB,
                    nodeParser.scaleC,
                    minInt,
                    maxInt,
                    nodeParser.invalidValuePresent,
                    invalInt,
                    string.Empty);
                // This path is only reached with an empty unit and a non-negative scaleB, so the
                // limits become decimal text and the base type is the plain integer one.
                var tempMinValid = minInt.ToString(CultureInfo.InvariantCulture);
                string tempMaxValid = maxInt.ToString(CultureInfo.InvariantCulture);
                var invalidValid = invalInt.ToString(CultureInfo.InvariantCulture);
                lonNumeric.Unit = fs.Unit;
                fs.Transfer(
                    lonNumeric,
                    GetBaseType(fs.FieldType, nodeParser.scaleB, string.Empty),
                    tempMinValid,
                    tempMaxValid,
                    nodeParser.scaleA,
                    nodeParser.scaleB,
                    nodeParser.scaleC,
                    nodeParser.invalidValuePresent,
                    invalidValid,
                    0);

                if (createType)
                {
                    // As in the Unsigned path, anyLimitsSet is always false, so with createType
                    // both a property type and an ImportableNumeric<int> flagged true are added.
                    if (!anyLimitsSet)
                    {
                        // Create a new type, as we need to override min, max and likely scaleA, B and C
                        ImportablePropertyType importablePropertyType = new ImportablePropertyType(
                            lonNumeric,
                            GetBaseType(fs.FieldType, nodeParser.scaleB, string.Empty),
                            tempMinValid,
                            tempMaxValid,
                            nodeParser.invalidValuePresent,
                            invalidValid);
                        ImportableTypes.Add(importablePropertyType);
                        string propertyType = importablePropertyType.Name;
                        FieldCache.AddPropertyType(lonNumeric.TypeName, propertyType);
                    }

                    ImportableTypes.Add(new ImportableNumeric<int>(lonNumeric.Name, lonNumeric, !anyLimitsSet));
                }

                return (Field)lonNumeric.Clone();
            }
        }

        /// <summary>
        /// Builds a LonArray with one child field per element, unless the first element shows the
        /// array is really a character string, in which case a LonString is returned instead. The
        /// array itself is not added to ImportableTypes.
        /// </summary>
        private static Field CreateArray(Catalog catalog, ArrayNodeParser nodeParser, Nvt nvt, FieldInformation fs, ProgramId progId, ushort scope)
        {
            Container container = new LonArray(fs.Name, fs.Description, string.Empty);

            for (int i = 0; i < nodeParser.elements; i++)
            {
                TreeNodeParser field = nodeParser.fields[i];
                // An element with a resource name is named with its index appended, such as
                // "Setpoint 0" and "Setpoint 1"; without one, it takes the parser's own name and
                // no index.
                var fieldName = DrfHelper.GetResource(progId, scope, (ulong)field.nameIndex, (ushort)field.nameSel);
                var realFieldName = field.name;

                if (string.IsNullOrEmpty(fieldName))
                {
                    fieldName = realFieldName;
                }
                else
                {
                    fieldName += " ";

                    // add i to array name
                    string strI = i.ToString(CultureInfo.InvariantCulture);
                    fieldName += strI;
                }

                var fieldDescription = DrfHelper.GetResource(
                    progId,
                    scope,
                    (ulong)field.commentIndex,
                    (ushort)field.commentSel,
                    fieldName);
                var fieldUnit = DrfHelper.GetResource(progId, scope, (ulong)field.unitIndex, (ushort)field.unitSel);

                // In some cases, the array will be "misleadingly" defined as an array instead of a string. This limited test will not catch all cases...
                bool isNumeric = FormatManager.ContainsNumeric(progId.Id, nvt.Name);
                if (isNumeric == false)
                {
                    if (i == 0)
                    {
                        // On whichever tree we first match a char, we adjust the array to be a string instead
                        if ((DrfFieldType.Char == field.fieldType) || (DrfFieldType.Uchar == field.fieldType))
                        {
                            FieldInformation stringFs = new FieldInformation(
                                fs.Nvt,
                                field.fieldType,
                                fs.Name,
                                fs.Description,
                                fs.Unit,
                                fs.ByteOffset);
                            return CreateString(stringFs, nodeParser.elements, true);
                        }
                    }
                }

                Field fld;
                // Element 0 registers importable types through the default overload; later
                // elements pass createType false so the same type is not created again.
                if (i == 0)
                {
                    fld = CreateField(catalog, nvt, field, fieldName, fieldDescription, fieldUnit, progId, scope, (int)field.offset);
                }
                else
                {
                    // Do not create the same type several times.
                    fld = CreateField(catalog, nvt, field, fieldName, fieldDescription, fieldUnit, progId, scope, (int)field.offset, false);
                }
              
                container.AddField(fld);
            }

            ((Field)container).Dimension = (int)nodeParser.elements;

            // Modify name.
            string tmpName = DrfHelper.GetResource(
                progId,
                scope,
                (ulong)nodeParser.fields[0].nameIndex,
                (ushort)nodeParser.fields[0].nameSel);
            // After the loop, the container gets the element count as its dimension and is renamed
            // from the first element's resource name, falling back to the array's own field name.
            // Its description is looked up from the first element's comment, with that name passed
            // as the extra argument. The Nvt is then set, and a clone is returned.
            if (string.IsNullOrEmpty(tmpName))
            {
                tmpName = fs.Name;
            }

            ((LonType)container).Name = tmpName;

            // Modify description.
            tmpName = DrfHelper.GetResource(
                progId,
                scope,
                (ulong)nodeParser.fields[0].commentIndex,
                (ushort)nodeParser.fields[0].commentSel,
                tmpName);
            ((LonType)container).Description = tmpName;

            // modify nvt
            ((Field)container).Nvt = nvt;

            // Do not create arrays, instead return it.
            return (Field)((LonType)container).Clone();
        }

        /// <summary>
        /// Forwards the parser's size, bit offset, signedness, limits and scale factors, with
        /// isHidden false.
        /// </summary>
        private static Field CreateBitfield(BitfieldNodeParser nodeParser, FieldInformation fs, bool createType = true)
        {
            return CreateBitfield(fs, nodeParser.bfSize, nodeParser.bitOffset, nodeParser.bitSigned, nodeParser.minValid, nodeParser.maxValid, nodeParser.scaleA, nodeParser.scaleB, nodeParser.scaleC, createType, false);
        }

        /// <summary>
        /// The limits of an unsigned bitfield are cast to ushort for the integer, those of a signed
        /// one keep their sign; the min and max strings keep the unconverted values.
        /// </summary>
        private static Field CreateBitfield(FieldInformation fs, byte bfSize, byte bitOffset, bool bitSigned, long minValid, long maxValid, short scaleA, short scaleB, short scaleC, bool createType, bool isHidden)
        {
            // Example: an unsigned bitfield with minValid -1 stores 65535 as its integer minimum,
            // while the minimum text below still reads -1.
            Numeric<int> lonInt = new LonInteger(
                "lon.types.Integer",
                NetworkTypeAdapter.ToNspType(fs.FieldType, bitSigned),
                (int)bfSize,
                scaleA,
                scaleB,
                scaleC,
                bitSigned ? (int)minValid : (ushort)minValid,
                bitSigned ? (int)maxValid : (ushort)maxValid,
                false,
                0,
                string.Empty);
            // The bit position within the byte is stored as the integer's Offset; the hidden
            // fillers from CreateContainer are flagged here.
            lonInt.Offset = (int)bitOffset;
            lonInt.IsHidden = isHidden;
            var tempMinValid = minValid.ToString(CultureInfo.InvariantCulture);
            var tempMaxValid = maxValid.ToString(CultureInfo.InvariantCulture);
            var offsetValid = bitOffset.ToString(CultureInfo.InvariantCulture);
            int size = lonInt.Size;
            // Transfer receives true in the invalid-presence slot, the bit-offset text in the
            // invalid-value slot, and the integer's Size as its last argument, where the other
            // builders pass 0.
            fs.Transfer(
                lonInt,
                GetBaseType(fs.FieldType, scaleB, string.Empty, bitSigned),
                tempMinValid,
                tempMaxValid,
                scaleA,
                scaleB,
                scaleC,
                true,
                offsetValid,
                size);

            if (createType)
            {
                // anyLimitsSet here depends on the integer reporting a positive Size, not on the
                // limits. When it does, a property type is added and mapped in FieldCache, and the
                // ImportableNumeric<int> is flagged with the same value.
                bool anyLimitsSet = lonInt.Size > 0;

                if (anyLimitsSet)
                {
                    // Create a new type, as we need to override min and max
                    ImportablePropertyType importablePropertyType = new ImportablePropertyType(
                        lonInt,
                        GetBaseType(fs.FieldType, scaleB, string.Empty, bitSigned),
                        tempMinValid,
                        tempMaxValid,
                        false,
                        string.Empty);
                    ImportableTypes.Add(importablePropertyType);
                    string propertyType = importablePropertyType.Name;
                    FieldCache.AddPropertyType(lonInt.TypeName, propertyType);
                }

                ImportableTypes.Add(new ImportableNumeric<int>(lonInt.Name, lonInt, anyLimitsSet));
            }

            return (Field)lonInt.Clone();
        }

        /// <summary>
        /// Builds a LonStructure that mirrors a network variable type referenced by scope and index
        /// in another catalog. That catalog is found through a program id built from the catalog of
        /// fs.Nvt and the referenced scope, and it is requested with true as the last argument,
        /// unlike in CreateEnumeration. If the catalog holds an enumeration at the same index, its
        /// type name is passed to Transfer.
        /// </summary>
        private static Field CreateReference(ReferenceNodeParser nodeParser, FieldInformation fs)
        {
            byte scope = nodeParser.scope;
            UInt16 myIndex = nodeParser.index;

            // Reference references an URR defined in currentCatalog
            NvtProxy nvtProxy = new NvtProxy(scope, string.Empty);
            nvtProxy.Index = myIndex;

            Scope referencedScope = (Scope)scope;

            ProgramId referenceCatalogProgId = fs.Nvt.Catalog.ProgramId;
            ProgramId referenceProgId = new ProgramId(DrfHelper.GetScopedProgramId(referenceCatalogProgId.ToString(), referencedScope));

            Catalog referencedCatalog = DrfManager.Instance.GetCatalog(referenceProgId, referencedScope, true);
            
            string enumType = null;
            EnumerationType enumeration = referencedCatalog.GetEnumeration(myIndex);
            if (enumeration != null)
            {
                enumType = enumeration.TypeName;
            }

            fs.Transfer(nvtProxy, referenceProgId.Number, enumType);
            // Slashes in the proxy name become spaces in the structure's name. If the referenced
            // type is not found, the structure stays empty and no reference is recorded on it.
            string name = nvtProxy.Name.Replace("/", " ");
            LonStructure container = new LonStructure(name, nvtProxy.Description, string.Empty);
            Nvt referencedNvt = referencedCatalog.GetNvt(nvtProxy.Index);

            if (referencedNvt != null)
            {
                IList<IField> refFields = referencedNvt.Fields;
                // Copies the referenced fields with their byte positions shifted by this field's
                // offset, then records the referenced index and scope on the structure.
                AddReferencedFields(refFields, fs, container);
                container.SetReferenceNvt(myIndex, scope);
            }
            
            return (Field)container.Clone();
        }

        /// <summary>
        /// Copies a referenced field list into container recursively. Each nested container is
        /// rebuilt as a Union if the original is one and as a LonStructure otherwise, refilled from
        /// the original's children, and added as a clone. Leaf fields are cloned and their
        /// StartByte is shifted by fs.ByteOffset once, however deep they are nested. Example: a
        /// reference at byte 4 to a type whose field starts at byte 2 gives a copy at byte 6.
        /// </summary>
        private static void AddReferencedFields(IEnumerable<IField> nvtReffields, FieldInformation fs, Container container)
        {
            foreach (Field original in nvtReffields)
            {
                Container originalAsContainer = original as Container;

                if (originalAsContainer != null)
                {
                    Container newContainer;

                    if (originalAsContainer is Union)
                    {
                        newContainer = new Union(originalAsContainer.Name, originalAsContainer.Description, string.Empty);
                    }
                    else
                    {
                        newContainer = new LonStructure(originalAsContainer.Name, originalAsContainer.Description, string.Empty);
                    }

                    AddReferencedFields(originalAsContainer.Fields, fs, newContainer);
                    container.AddField((Field)((LonType)newContainer).Clone());
                }
                else
                {
                    Field originalField = original;
                    Field clonedField = (Field)((LonType)originalField).Clone();                    
                    clonedField.StartByte = fs.ByteOffset + originalField.StartByte;
                    container.AddField(clonedField);
                }
            }
        }

        /// <summary>
        /// Builds an EnumerationReference from the node's scope, index and value range. Unlike
        /// CreateReference, it takes the program id from the catalog argument rather than from
        /// fs.Nvt, and it calls GetCatalog with false.
        /// </summary>
        private static Field CreateEnumeration(Catalog catalog, EnumNodeParser nodeParser, FieldInformation fs)
        {
            byte scope = nodeParser.scope;
            UInt16 enumIndex = nodeParser.index;
            int minVal = nodeParser.minVal;
            int maxVal = nodeParser.maxVal;

            // Create the enumeration reference
            EnumerationReference enumerationReference = new EnumerationReference(scope, minVal, maxVal, string.Empty);

            // The scope used for the catalog lookup is read back from the reference object, not
            // from the parser.
            Scope referencedScope = (Scope)enumerationReference.Scope;

            // Use currently defined catalog as context to register referenced Enumeration in
            ProgramId catalogProgId = catalog.ProgramId;

            // Original catalogue id is without scope - combine it with the resulting scope of the reference
            ProgramId enumerationProgId = new ProgramId(DrfHelper.GetScopedProgramId(catalogProgId.ToString(), referencedScope));

            // Create catalog to register enumeration in - i.e. referencing catalog - (creates a subcatalog, if not already existing)
            Catalog referencingCatalog = DrfManager.Instance.GetCatalog(enumerationProgId, referencedScope, false);

            // Try to find the enumeration - see if it is there already, (i.e. included in another DRF, which was already imported into this referencing catalog?)
            string enumType = null;
            // enumType stays null when the catalog holds no enumeration at this index, and
            // Transfer receives it as null.
            EnumerationType enumeration = referencingCatalog.GetEnumeration(enumIndex);
            if (enumeration != null)
            {
                enumType = enumeration.TypeName;
            }

            // Set nvt index and optional catalog
            enumerationReference.Index = enumIndex;
            // The catalog is stored on the reference even when no enumeration was found.
            enumerationReference.Catalog = referencingCatalog;

            // Transfer data
            fs.Transfer(enumerationReference, enumerationProgId.Number, enumType);

            // Make sure enum references is registrated in fieldcache aswell
            ImportableTypes.Add(new ImportableEnumerationReference(enumerationReference.Name, enumerationReference));

            // The ImportableEnumerationReference is added on every call, since this builder takes
            // no createType flag.
            return (Field)enumerationReference.Clone();
        }

        /// <summary>
        /// Fills MUnitMap from LONUnitConversionMap.xml in the executing assembly's folder. The
        /// early return only applies once the map holds an entry, so a missing file or one without
        /// entries leaves the map empty, and it is checked again on every CreateField call; a
        /// missing file is not an error.
        /// </summary>
        private static void ReadUnitFile()
        {
            string unitName = null;
            string value = null;

            if (MUnitMap.Count != 0)
            {
                return;
            }

            try
            {
                var path = Assembly.GetExecutingAssembly().Location;

                var unitFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "LONUnitConversionMap.xml");

                if (System.IO.File.Exists(unitFile))
                {
                    using XmlTextReader xmlTextReader = new XmlTextReader(unitFile);
                    // Resolution of external resources such as DTDs is turned off for this reader.
                    xmlTextReader.XmlResolver = null;
                    while (xmlTextReader.Read())
                    {
                        // Every element with attributes is treated as an entry, and its UnitName
                        // and Value attributes are lowercased. unitName and value carry over from
                        // earlier elements, so an element lacking one of them reuses the previous
                        // text. An element with attributes read before any UnitName makes
                        // ContainsKey throw on the null key.
                        if (xmlTextReader.NodeType == XmlNodeType.Element)
                        {
                            if (xmlTextReader.HasAttributes)
                            {
                                for (int i = 0; i < xmlTextReader.AttributeCount; i++)
                                {
                                    xmlTextReader.MoveToAttribute(i);
                                    if (xmlTextReader.Name.Equals("UnitName", StringComparison.OrdinalIgnoreCase))
                                    {
                                        unitName = xmlTextReader.Value.ToLowerInvariant();
                                    }
                                    else if (xmlTextReader.Name.Equals("Value", StringComparison.OrdinalIgnoreCase))
                                    {
                                        value = xmlTextReader.Value.ToLowerInvariant();
                                    }
                                }

                                if (!MUnitMap.ContainsKey(unitName))
                                {
                                    MUnitMap.Add(unitName, value);
                                }

                                xmlTextReader.MoveToElement();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading, including malformed XML or a null key, is rethrown as
                // DrfImportException with the cause attached; entries added before the failure
                // remain in the map.
                throw new DrfImportException("Failed to read unit file: {0}", ex);
            }
        }

        /// <summary>
        /// Lowercases the unit, folds anything containing "percent" as well as "%" itself into "%",
        /// and returns the mapped NSP code. Example: "Percent of range" becomes "%". A null unit,
        /// or one absent from the map, becomes an empty string, as does every unit when no map file
        /// was loaded.
        /// </summary>
        private static string FindNspUnitCode(string unit)
        {
            if (unit == null)
            {
                return string.Empty;
            }

            string retVal;
            string lookup = unit.ToLowerInvariant();

            // SNVT_ uses precent and VT_ uses %. Get them align.
            if (lookup.Contains("percent") || lookup.Equals("%"))
            {
                lookup = "%";
            }

            if (MUnitMap.ContainsKey(lookup))
            {
                // get the equivalent NSP Unit
                if (MUnitMap.TryGetValue(lookup, out retVal))
                {
                    return retVal;
                }
           }

           return string.Empty;
        }
    }
}
