// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
    }

    public class FormatOptions
    {
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Feet;
    }

    /// <summary>A document's units; lengths show in decimal feet.</summary>
    public class Units
    {
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new FormatOptions();
    }

    public enum AllowedValues { All, NonNegative, Positive }

    public class ValueParsingOptions
    {
        public AllowedValues AllowedValues { get; set; }
    }

    public static class UnitUtils
    {
        /// <summary>Internal units are feet, the only display unit here.</summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value;
    }

    public static class UnitFormatUtils
    {
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value) =>
            TryParse(units, specTypeId, stringToParse, new ValueParsingOptions(), out value, out _);

        /// <summary>
        /// Only a plain number with an optional trailing foot mark parses here, in feet, whereas
        /// Revit also reads feet-and-inches text such as 3' 6" and other units.
        /// </summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, ValueParsingOptions valueParsingOptions, out double value, out string message)
        {
            message = null;
            string text = (stringToParse ?? "").Trim().TrimEnd('\'').Trim();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                message = "Invalid number";
                return false;
            }
            if (valueParsingOptions.AllowedValues == AllowedValues.NonNegative && value < 0 || valueParsingOptions.AllowedValues == AllowedValues.Positive && value <= 0)
            {
                message = "The value is out of range";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The units and the editing flag are ignored, so the value is printed unrounded in decimal
        /// feet, whereas Revit formats it by the document's units.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
            value.ToString(CultureInfo.CurrentCulture) + "'";
    }
}

// Namespaces the add-in imports; each holds one small type here.
namespace Autodesk.Revit.DB.Analysis { public class AnalysisDisplayStyle : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.Architecture { public class Room : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.Structure { public enum StructuralType { NonStructural, Beam, Brace, Column, Footing } }
namespace Autodesk.Revit.DB.Mechanical { public class Space : Autodesk.Revit.DB.Element { } }
namespace Autodesk.Revit.DB.Plumbing { public class Pipe : Autodesk.Revit.DB.Element { } }

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
