/*
 * These are plain serializable data holders for customer-supplied sample information, grouped by
 * topic and gathered together by CustomerInfo. Every numeric, date and flag member is nullable, so
 * a value that was never entered stays null instead of defaulting to zero or false. No type here
 * validates or computes anything; callers set and read the properties directly.
 */
using System;
using System.Xml.Serialization;

namespace Lorrator.Library.Database.CustomerInfo
{
    [Serializable]
    public class CustomerInfoFilterability
    {
        public double? Volume { get; set; }
        public double? Time { get; set; }
        public double? Area { get; set; }
        public double? Index { get; set; }
    }

    [Serializable]
    public class CustomerInfoMembrane
    {
        public double? Size { get; set; }
        public double? Volume { get; set; }
        public double? PoreSize { get; set; }
    }

    [Serializable]
    public class CustomerInfoResult
    {
        public double? Water { get; set; }
        public double? Filterability { get; set; }
        public double? Viscosity { get; set; }
        public double? ViscosityTemperature { get; set; }
        public double? TAN { get; set; }
    }

    /// <summary>
    /// Each flag is a nullable bool with three states: requested, explicitly not requested, and
    /// unspecified (null).
    /// </summary>
    [Serializable]
    public class CustomerInfoAnalysisRequested
    {
        public bool? Counting { get; set; }
        public bool? Water { get; set; }
        public bool? Filterability { get; set; }
        public bool? Membrane { get; set; }
        public bool? Photography { get; set; }
        public bool? Viscosity { get; set; }
        public bool? TAN { get; set; }
    }

    [Serializable]
    public class CustomerInfoSample
    {
        public int? MethodID { get; set; }
        public DateTime? Date { get; set; }
    }

    /// <summary>
    /// Description is free text. Each other member is a separate nullable number for one
    /// contaminant category.
    /// </summary>
    [Serializable]
    public class CustomerInfoContamination
    {
        public string Description { get; set; }
        public double? LightMetal { get; set; }
        public double? DarkMetal { get; set; }
        public double? YellowMetal { get; set; }
        public double? Silica { get; set; }
        public double? RubberPlastic { get; set; }
        public double? Fibre { get; set; }
        public double? Other { get; set; }
    }

    [Serializable]
    public class CustomerInfoStandard
    {
        public string Fluid { get; set; }
        public double? TankVolume { get; set; }
        public double? WorkingHours { get; set; }
        public double? Viscosity { get; set; }
        public int? ReferenceID { get; set; }
    }

    /// <summary>
    /// Every section property starts as null and is never created automatically, so callers must
    /// null-check a section before reading its members.
    /// </summary>
    [Serializable]
    public class CustomerInfo
    {
        public CustomerInfoStandard StandardInfo { get; set; }
        public CustomerInfoContamination Contamination { get; set; }
        public CustomerInfoSample Sample { get; set; }
        public CustomerInfoAnalysisRequested AnalysisRequested { get; set; }
        public CustomerInfoResult Result { get; set; }
        public CustomerInfoMembrane Membrane { get; set; }
        public CustomerInfoFilterability Filterability { get; set; }
        public CustomerInfoCounting Counting { get; set; }
    }
}
