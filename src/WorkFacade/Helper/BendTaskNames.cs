namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Helper
{
    /// <summary>
    /// Task type ids of the bend work tasks, as the bend task converter writes them.
    /// </summary>
    internal static class BendTaskNames
    {
        public const string LoadBendData = "Load_Bend_Data";
        public const string AlternativeEmpty = "Compute_Empty_Alternative";
        public const string AlternativeCalculation = "Compute_Alternative";
        public const string Machine = "Set_Machine";
        public const string AlternativeName = "Set_Alternative_Name";
        public const string SetToolList = "Set_ToolList";
        public const string ReplaceAlternativeContents = "Replace_Alternative_Contents";
    }
}
