/*
 * Bundles a framework task ID, its param and its status token into a value type with value
 * equality over all three.
 */
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.TaskFramework;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    public struct TsWorkTask
    {
        public bool IsEmpty
        {
            get
            {
                // True for default(TsWorkTask), which TcWorkTaskExecutor passes as the marker for
                // no previous task.
                return TaskId == null && TaskParam == null && TaskToken == null;
            }
        }

        public TcTaskTypeIdentification TaskId { get; set; }

        public TcTaskParam TaskParam { get; set; }

        public TcTaskToken TaskToken { get; set; }

        public static bool operator ==(TsWorkTask left, TsWorkTask right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(TsWorkTask left, TsWorkTask right)
        {
            return !left.Equals(right);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            return obj is TsWorkTask && Equals((TsWorkTask)obj);
        }

        public override int GetHashCode()
        {
            // Combines the three hashes with the factor 397, wrapping on overflow unless checked
            // arithmetic is enabled; hashes 1, 2 and 3 give ((1*397)^2)*397^3 = 158400, and a null
            // member counts as 0.
            return ((((TaskId != null) ? TaskId.GetHashCode() : 0) * 397) ^
                   ((TaskParam != null) ? TaskParam.GetHashCode() : 0)) * 397 ^
                   ((TaskToken != null) ? TaskToken.GetHashCode() : 0);
        }

        public bool Equals(TsWorkTask other)
        {
            // The static object.Equals treats two null members as equal and otherwise defers to
            // the members' own Equals.
            return Equals(TaskId, other.TaskId) && Equals(TaskParam, other.TaskParam) &&
                   Equals(TaskToken, other.TaskToken);
        }
    }
}
