// Stand-in for the host's quality attributes, modeler entities, kernel calls, undo managers and the labelling template source interface.
using System;
using System.Collections.Generic;
using System.Linq;
using Valdano.DradaRio.CoreComponents.Interface.QualityAttribute;

namespace Valdano.DradaRio.CoreComponents.Interface.QualityAttribute
{
    public enum TeQualityAttributeType
    {
        No
    }

    public struct TsQualtityAttribute
    {
        public TsQualtityAttribute(string name, string value, TeQualityAttributeType type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        public string Name { get; }

        public string Value { get; }

        public TeQualityAttributeType Type { get; }
    }

    public interface TiInputDataProvider
    {
        IList<string> InputData { get; }

        void ReSetInputData(IEnumerable<string> inputData);

        void ReOrganizeInputData(string item, int index);
    }

    public class TcInputDataProvider : TiInputDataProvider
    {
        private readonly List<string> mInputData = new List<string>();

        public IList<string> InputData => mInputData.ToList();

        public void ReSetInputData(IEnumerable<string> inputData)
        {
            mInputData.Clear();
            mInputData.AddRange(inputData ?? Enumerable.Empty<string>());
        }

        // Moves the item to the index; an item not in the list is inserted there.
        public void ReOrganizeInputData(string item, int index)
        {
            mInputData.Remove(item);
            mInputData.Insert(Math.Min(Math.Max(index, 0), mInputData.Count), item);
        }
    }

    public class TcDialogSpecification
    {
        public TiInputDataProvider InputDataProvider { get; set; } = new TcInputDataProvider();
    }

    public interface TiQualityAttributeSpecification
    {
        TcDialogSpecification DialogSpecification { get; }
    }

    public class TcQualityAttributeSpecification : TiQualityAttributeSpecification
    {
        public TcDialogSpecification DialogSpecification { get; } = new TcDialogSpecification();
    }

    // One specification per attribute name, and one localized custom one per name, kept for the process.
    public static class TcMetaInfoProvider
    {
        private static readonly Dictionary<string, TiQualityAttributeSpecification> mSpecifications = new Dictionary<string, TiQualityAttributeSpecification>();
        private static readonly Dictionary<string, TiQualityAttributeSpecification> mLocalizedSpecifications = new Dictionary<string, TiQualityAttributeSpecification>();

        public static TiQualityAttributeSpecification GetQualityAttributeSpecification(string name)
        {
            return Get(mSpecifications, name);
        }

        public static TiQualityAttributeSpecification GetLocalizedCustomAttributeSpecification(string name)
        {
            return Get(mLocalizedSpecifications, name);
        }

        private static TiQualityAttributeSpecification Get(Dictionary<string, TiQualityAttributeSpecification> specifications, string name)
        {
            lock (specifications)
            {
                TiQualityAttributeSpecification specification;
                if (!specifications.TryGetValue(name, out specification))
                {
                    specifications[name] = specification = new TcQualityAttributeSpecification();
                }

                return specification;
            }
        }
    }
}

namespace Valdano.DradaRio.SpaceClaimInfra.GeometryFramework
{
    public static class TcKernel
    {
        public static void Execute(string name, Action action)
        {
            action();
        }
    }

    public class TcModelerEntity
    {
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public bool GetTextAttribute(string name, out string value)
        {
            return Attributes.TryGetValue(name, out value);
        }

        public void SetTextAttribute(string name, string value)
        {
            Attributes[name] = value;
        }

        public void RemoveTextAttribute(string name)
        {
            Attributes.Remove(name);
        }

        public void AddAttribute(IEnumerable<TsQualtityAttribute> attributes)
        {
            foreach (var attribute in attributes)
            {
                Attributes[attribute.Name] = attribute.Value;
                Attributes["TracingMarker"] = attribute.Type.ToString();
            }
        }
    }

    public class TcNote : TcModelerEntity
    {
    }

    public class TcBarcode : TcModelerEntity
    {
    }
}

namespace Valdano.DradaRio.SystemFW.SystemServices
{
    public enum ETtPartLebellingMessages : uint
    {
        MsgPartLabellingAssigned = 23312001,
        MsgPartLabellingReApplied = 23312002
    }
}

namespace Valdano.DradaRio.FadInterface.PartsLabelling
{
    // The labelling templates FAB knows (implemented by the FAB stand-in).
    public interface TiPartLabellingDataProvider
    {
        IEnumerable<string> GetPartLabellingTemplateNames();
    }
}

namespace Valdano.DradaRio.UndoRedoClientFramework
{
    public interface TiUndoRedoClientManager
    {
        // While set, changes leave no undo checkpoint.
        bool SpaceClaimCheckPointHidden { get; set; }
    }

    public class TcUndoRedoClientManager : TiUndoRedoClientManager
    {
        public bool SpaceClaimCheckPointHidden { get; set; }
    }
}

namespace Valdano.DradaRio.AppFW.BaseFramework.UndoRedo
{
    public interface TiUndoStackCleaner
    {
        void CleanUndoStack();
    }

    public class TcUndoStackCleaner : TiUndoStackCleaner
    {
        public void CleanUndoStack()
        {
            // The stand-in keeps no undo stack.
        }
    }
}
