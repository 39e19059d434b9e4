/*
 * Carries one item move as an immutable value: source and destination identifiers, an item
 * template as JSON, and the grabbed quantity.
 */
namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Being a record, two instances are equal when all four properties match, and the init-only
    /// setters let with expressions produce changed copies.
    /// </summary>
    public sealed record FishWarehouseEmployeeMoveItemState
    {
        public FishWarehouseEmployeeMoveItemState(string SourceGuid, string DestinationGuid, string TemplateItemJson, int GrabbedItemQuantity)
        {
            this.SourceGuid = SourceGuid;
            this.DestinationGuid = DestinationGuid;
            this.TemplateItemJson = TemplateItemJson;
            this.GrabbedItemQuantity = GrabbedItemQuantity;
        }

        public string SourceGuid { get; init; }

        public string DestinationGuid { get; init; }

        public string TemplateItemJson { get; init; }

        public int GrabbedItemQuantity { get; init; }

        /// <summary>
        /// Outputs follow constructor order, so tuple-style deconstruction lines up with the
        /// constructor arguments.
        /// </summary>
        public void Deconstruct(out string SourceGuid, out string DestinationGuid, out string TemplateItemJson, out int GrabbedItemQuantity)
        {
            SourceGuid = this.SourceGuid;
            DestinationGuid = this.DestinationGuid;
            TemplateItemJson = this.TemplateItemJson;
            GrabbedItemQuantity = this.GrabbedItemQuantity;
        }
    }
}
