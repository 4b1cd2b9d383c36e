// Stand-in for the CAD kernel's document model: documents, parts, placed components, design curves, coordinate systems.
using System.Collections.Generic;
using System.Linq;
using SpaceClaim.Api.V16.Geometry;

namespace SpaceClaim.Api.V16
{
    public class CoreProperties
    {
        public string Description { get; set; }
        public string Keywords { get; set; }
        public string LastModifiedBy { get; set; }
    }

    public class Document
    {
        public CoreProperties CoreProperties { get; } = new CoreProperties();
    }

    public interface IPart
    {
        IList<CoordinateSystem> CoordinateSystems { get; }
    }

    public class Part : IPart
    {
        public Part()
            : this(new Document(), null)
        {
        }

        /// <summary>
        /// The name argument is ignored in this stub, so the part keeps no name, unlike a
        /// SpaceClaim part, which is created with the name it is given.
        /// </summary>
        public Part(Document document, string name)
        {
            Document = document;
        }

        public Document Document { get; }
        public IList<Component> Components { get; } = new List<Component>();
        public IList<IDesignCurve> Curves { get; } = new List<IDesignCurve>();
        public IList<CoordinateSystem> CoordinateSystems { get; } = new List<CoordinateSystem>();
    }

    public class CoordinateSystem
    {
        public CoordinateSystem(string name, Frame frame)
        {
            Name = name;
            Frame = frame;
        }

        public string Name { get; }
        public Frame Frame { get; }

        public static CoordinateSystem Create(Part parent, string name, Frame frame)
        {
            var coordinateSystem = new CoordinateSystem(name, frame);
            parent.CoordinateSystems.Add(coordinateSystem);
            return coordinateSystem;
        }
    }

    public interface IDesignCurve
    {
        CurveSegment Shape { get; }
    }

    public class DesignCurve : IDesignCurve
    {
        public DesignCurve(CurveSegment shape)
        {
            Shape = shape;
        }

        public CurveSegment Shape { get; }

        public static DesignCurve Create(Part parent, CurveSegment shape)
        {
            var curve = new DesignCurve(shape);
            parent.Curves.Add(curve);
            return curve;
        }
    }

    // A placed instance of a template part inside its parent part.
    public class Component
    {
        private readonly Dictionary<string, string> mTextAttributes = new Dictionary<string, string>();

        public Component(Part parent, Part template)
        {
            Parent = parent;
            Template = template;
            parent?.Components.Add(this);
        }

        public Part Parent { get; }
        public Part Template { get; }
        public Matrix Placement { get; set; } = Matrix.Identity;

        // The template as placed: its coordinate systems mapped by Placement.
        public IPart Content => new TcPlacedContent(Template.CoordinateSystems.Select(cs => new CoordinateSystem(cs.Name, Placement * cs.Frame)).ToList());

        // Curves of the template and of its nested components, placed (shapes mapped to the parent's coordinates).
        public ICollection<T> GetDescendants<T>()
            where T : class
        {
            var items = new List<object>();
            Collect(Template, Placement, items);
            return items.OfType<T>().ToList();
        }

        public bool TryGetTextAttribute(string name, out string value)
        {
            return mTextAttributes.TryGetValue(name, out value);
        }

        public void SetTextAttribute(string name, string value)
        {
            mTextAttributes[name] = value;
        }

        private static void Collect(Part part, Matrix placement, List<object> items)
        {
            items.AddRange(part.Curves.Select(curve => new DesignCurve(curve.Shape.CreateTransformedCopy(placement))));
            foreach (var child in part.Components)
            {
                items.Add(child);
                Collect(child.Template, placement * child.Placement, items);
            }
        }

        private sealed class TcPlacedContent : IPart
        {
            public TcPlacedContent(IList<CoordinateSystem> coordinateSystems)
            {
                CoordinateSystems = coordinateSystems;
            }

            public IList<CoordinateSystem> CoordinateSystems { get; }
        }
    }
}
