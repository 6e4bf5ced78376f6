/*
 * Describes equipment as templates made of components, and a build configuration that pairs one
 * template with system type, pipe size, connection type, orientation, part source, workset and
 * per-component choices. The configuration's SelectedParts list links each chosen component to
 * whether it is selected and the size it should use.
 */
using System;
using System.Collections.Generic;

namespace FentaRel.Models
{
    public class EquipmentTemplate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public EquipmentCategory Category { get; set; }
        public string ImagePath { get; set; }
        public List<EquipmentComponent> Components { get; set; } = new List<EquipmentComponent>();
    }

    public class EquipmentComponent
    {
        public string Name { get; set; }
        public ComponentType Type { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// By default a component applies to PipeLeg.Both, starts checked, and uses a size string
        /// of 6 inches.
        /// </summary>
        public PipeLeg Leg { get; set; } = PipeLeg.Both;
        public bool DefaultChecked { get; set; } = true;
        public string DefaultSize { get; set; } = "6\"";
        // Optional fabrication family and type names for this part.
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        // Saved construction order.
        public int Order { get; set; }
    }

    public class EquipmentBuildConfig
    {
        public EquipmentTemplate Template { get; set; }
        public string SystemType { get; set; }
        public string PipeSize { get; set; }
        public string ConnectionType { get; set; }
        public HeaderOrientation Orientation { get; set; }
        public PartSource Source { get; set; }
        // Workset the build lands on; -1 means "no dedicated workset".
        public int WorksetId { get; set; } = -1;
        /// <summary>
        /// Starts as an empty list, so it is non-null unless a caller assigns null.
        /// </summary>
        public List<ComponentSelection> SelectedParts { get; set; } = new List<ComponentSelection>();
    }

    public class ComponentSelection
    {
        public EquipmentComponent Component { get; set; }
        public bool IsSelected { get; set; }
        /// <summary>
        /// Kept apart from the component's DefaultSize; nothing here copies one into the other.
        /// </summary>
        public string Size { get; set; }
    }
}
