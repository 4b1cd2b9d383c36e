// Stand-in for the cut-sheet nesting template resource (serialized to JSON as written).
using System.Collections.Generic;

namespace Valdano.DradaRio.AppFW.DocumentManagement.NestingTemplateResource
{
    public class TcNestingTemplateResource
    {
        public string fileVersion { get; set; }
        public string filetype { get; set; }
        public TcRawSheet rawSheet { get; set; }
        public List<TcPartPosition> partPositions { get; set; } = new List<TcPartPosition>();
    }

    public class TcRawSheet
    {
        public double sizeX { get; set; }
        public double sizeY { get; set; }
    }

    public class TcPartPosition
    {
        public long partFabId { get; set; }
        public double positionX { get; set; }
        public double positionY { get; set; }
        public bool mirrored { get; set; }
        public double angleDeg { get; set; }
    }
}
