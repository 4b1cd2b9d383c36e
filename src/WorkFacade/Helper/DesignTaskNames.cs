namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Helper
{
    /// <summary>
    /// Task type ids of the design work tasks, as the design task converter and creator write them.
    /// </summary>
    internal static class DesignTaskNames
    {
        public const string ImportGeometry = "Import_Geometry";
        public const string SetRawMaterial = "Set_RawMaterial";
        public const string SetMaterial = "Set_Material";
        public const string SetDesignToolListTask = "Set_Design_Tool_List_Task";
        public const string SetDesignUnfolding = "Set_Design_Unfolding";
    }
}
