using System;
using System.Collections.Generic;
using FentaRel.Models;

namespace FentaRel.Services.SystemConversion
{
	/// <summary>Lightweight information about one MEP system in the open model.</summary>
	public sealed class SystemSummary
	{
		/// <summary>Element id value of the MEP system element.</summary>
		public long SystemId { get; set; }

		/// <summary>User-visible system name.</summary>
		public string Name { get; set; }

		/// <summary>System classification display string (e.g. "SupplyAir", "DomesticHotWater").</summary>
		public string Classification { get; set; }

		/// <summary>"Duct" or "Pipe" -- the MEP domain this system belongs to.</summary>
		public string Domain { get; set; }

		/// <summary>Count of design (non-fabrication) elements in the system's DuctNetwork / PipingNetwork.</summary>
		public int DesignCount { get; set; }

		/// <summary>Count of fabrication parts in the system's DuctNetwork / PipingNetwork.</summary>
		public int FabCount { get; set; }

		/// <summary>Count of elements reported by MEPSystem.Elements.</summary>
		public int TerminalCount { get; set; }

		/// <summary>True when Revit reports the system as having design parts.</summary>
		public bool HasDesignParts { get; set; }

		/// <summary>True when Revit reports the system as already containing fabrication parts.</summary>
		public bool HasFabricationParts { get; set; }

		/// <summary>True when the system is flagged as multiple-network; see MEPSystem.IsMultipleNetwork.</summary>
		public bool IsMultipleNetwork { get; set; }

		/// <summary>Number of physical networks the system decomposes into; see MEPSystem.GetPhysicalNetworksNumber.</summary>
		public int NetworkCount { get; set; }

		/// <summary>True when Revit reports the system as empty; see MEPSystem.IsEmpty.</summary>
		public bool IsEmpty { get; set; }
	}

	/// <summary>The element closure of an MEP system, as resolved by walking the system's network and connectors.</summary>
	public sealed class SystemScope
	{
		/// <summary>The MEPSystem element id value.</summary>
		public long SystemId { get; set; }

		/// <summary>System name for log lines and messages.</summary>
		public string SystemName { get; set; }

		/// <summary>"Duct" or "Pipe" -- the domain this system lives in; null for other system types.</summary>
		public string Domain { get; set; }

		/// <summary>Element ids in categories the converter can convert, flex ducts and flex pipes included.</summary>
		public HashSet<long> ConvertibleIds { get; set; } = new HashSet<long>();

		/// <summary>FabricationPart element ids already in the system.</summary>
		public HashSet<long> AlreadyFabIds { get; set; } = new HashSet<long>();

		/// <summary>Elements of the system that the converter does not convert, with the reason for each.</summary>
		public Dictionary<long, string> ExcludedByDoctrine { get; set; } = new Dictionary<long, string>();

		/// <summary>Flex duct and flex pipe element ids.</summary>
		public HashSet<long> FlexOrTerminalIds { get; set; } = new HashSet<long>();

		/// <summary>Count of unconnected end connectors in the system's domain that belong to this system or to none.</summary>
		public int OpenEndCount { get; set; }
	}

	/// <summary>One entry in the converter's preflight findings list.</summary>
	public sealed class ConversionFinding
	{
		/// <summary>The step that gathered the finding.</summary>
		public string Phase { get; set; }

		/// <summary>The element this finding is about.</summary>
		public long ElementId { get; set; }

		/// <summary>Element category name.</summary>
		public string Category { get; set; }

		/// <summary>Element family name.</summary>
		public string Family { get; set; }

		/// <summary>Element type name.</summary>
		public string Type { get; set; }

		/// <summary>Effective size string (e.g. "10/8 Exh" or "1-1/2").</summary>
		public string Size { get; set; }

		/// <summary>Mapping service name the element is grouped under.</summary>
		public string ServiceName { get; set; }

		/// <summary>Key of the mapping row this finding belongs to.</summary>
		public string MappingKey { get; set; }

		/// <summary>Stable finding code.</summary>
		public FindingCode Code { get; set; }

		/// <summary>Severity of the finding.</summary>
		public FindingSeverity Severity { get; set; }

		/// <summary>One-line user-facing explanation.</summary>
		public string Message { get; set; }

		/// <summary>Actionable fix hint for the user.</summary>
		public string FixHint { get; set; }
	}

	/// <summary>Result of a conversion preflight: the clean element ids, the effective mappings, the mapping set hash and the findings.</summary>
	public sealed class PreflightReport
	{
		/// <summary>Correlation id for the run.</summary>
		public Guid RunId { get; set; }

		/// <summary>UTC timestamp captured at preflight time.</summary>
		public DateTime UtcWhen { get; set; }

		/// <summary>Fingerprint over the effective mapping list.</summary>
		public string MappingSetHash { get; set; }

		/// <summary>Scope that came from the resolver.</summary>
		public SystemScope Scope { get; set; }

		/// <summary>Every finding from every phase.</summary>
		public List<ConversionFinding> Findings { get; set; } = new List<ConversionFinding>();

		/// <summary>Element ids that have no findings.</summary>
		public HashSet<long> CleanIds { get; set; } = new HashSet<long>();

		/// <summary>Mapping list as applied by the preflight.</summary>
		public List<PartMapping> EffectiveMappings { get; set; } = new List<PartMapping>();

		/// <summary>Lookup from element id to its mapping key.</summary>
		public Dictionary<long, string> MappingKeyById { get; set; } = new Dictionary<long, string>();

		/// <summary>Count of Findings with Severity == Block.</summary>
		public int BlockCount { get; set; }

		/// <summary>Count of Findings with Severity == Warn.</summary>
		public int WarnCount { get; set; }

		/// <summary>Count of Findings with Severity == Info.</summary>
		public int InfoCount { get; set; }
	}

	/// <summary>Options for a full-system conversion run.</summary>
	public sealed class FullSystemConvertOptions
	{
		/// <summary>Element id value of the view requested for placement.</summary>
		public long ActiveViewId { get; set; }

		/// <summary>Whether the created parts are stitched together.</summary>
		public bool Stitch { get; set; } = true;

		/// <summary>Whether the created parts are validated.</summary>
		public bool ValidateParts { get; set; } = true;

		/// <summary>Element ids to skip even though preflight classified them as clean.</summary>
		public HashSet<long> ExcludeIds { get; set; } = new HashSet<long>();
	}

	/// <summary>Summary of one service grouping in a full-system conversion run.</summary>
	public sealed class ServiceGroupSummary
	{
		/// <summary>Id of the matched fabrication service.</summary>
		public int ServiceId { get; set; }

		/// <summary>Fabrication service name.</summary>
		public string ServiceName { get; set; }

		/// <summary>The converter's reported result for this grouping.</summary>
		public string ConverterResult { get; set; }

		/// <summary>New FabricationPart count for this grouping.</summary>
		public int PartsCreated { get; set; }

		/// <summary>True if this grouping's changes were rolled back.</summary>
		public bool RolledBack { get; set; }
	}

	/// <summary>Summary of a full-system conversion run as a whole.</summary>
	public sealed class FullSystemConvertResult
	{
		/// <summary>Correlation id of the run.</summary>
		public Guid RunId { get; set; }

		/// <summary>Name of the converted system.</summary>
		public string SystemName { get; set; }

		/// <summary>Element id value of the source MEPSystem.</summary>
		public long SystemId { get; set; }

		/// <summary>Original in-scope element count.</summary>
		public int InScope { get; set; }

		/// <summary>Total FabricationParts created across all service groupings in this run.</summary>
		public int Converted { get; set; }

		/// <summary>Count of surviving elements after the run.</summary>
		public int Survivors { get; set; }

		/// <summary>Count of in-scope elements that were excluded from the run.</summary>
		public int Excluded { get; set; }

		/// <summary>Count of in-scope elements that were already FabricationParts.</summary>
		public int AlreadyFab { get; set; }

		/// <summary>Findings emitted during the run.</summary>
		public List<ConversionFinding> Findings { get; set; } = new List<ConversionFinding>();

		/// <summary>Per-service-grouping summaries.</summary>
		public List<ServiceGroupSummary> Groups { get; set; } = new List<ServiceGroupSummary>();

		/// <summary>True if any grouping was rolled back.</summary>
		public bool AnyGroupRolledBack { get; set; }

		/// <summary>Path of the run log.</summary>
		public string RunLogPath { get; set; }
	}
}
