// Stand-in for the host SDK's stage file (ThermoScientific.File.Stage): named stubs with their points and
// definition points, and the layout of a stub into stage fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ThermoScientific.File.Stage
{
    public enum StageStubType { Circle, Rectangle }

    public class StagePoint
    {
        public StagePoint(int x, int y, float z, float r, float t, float b, float workingDistance)
        {
            X_Coordinate = x; Y_Coordinate = y; Z_Value = z; R_Value = r; T_Value = t; B_Value = b; WorkingDistance = workingDistance;
        }

        /// <summary>Thousandths of a stage unit.</summary>
        public int X_Coordinate { get; }
        public int Y_Coordinate { get; }
        public float Z_Value { get; }
        public float R_Value { get; }
        public float T_Value { get; }
        public float B_Value { get; }
        public float WorkingDistance { get; }
    }

    public class Stub
    {
        public string Name { get; set; }
        public StageStubType StubType { get; set; }
        /// <summary>The points a recipe drives to by index.</summary>
        public List<StagePoint> Points { get; } = new List<StagePoint>();
        /// <summary>The points that outline the stub: three on its edge for a circle, two corners for a rectangle.</summary>
        public List<StagePoint> DefPoints { get; } = new List<StagePoint>();
        public StagePoint this[int index] => Points[index];
    }

    public class StageField
    {
        public int Index { get; set; }
        public StagePoint StageFieldCenterPoint { get; set; }
    }

    public class StgFile
    {
        public Dictionary<string, Stub> Stubs { get; } = new Dictionary<string, Stub>();
        /// <summary>The named stub, or null when the file has none of that name.</summary>
        public Stub this[string name] => Stubs.TryGetValue(name, out var stub) ? stub : null;

        /// <summary>
        /// Reads a stage file: &lt;StageFile&gt; with &lt;Stub Name Type&gt; elements holding &lt;Point&gt; and
        /// &lt;DefPoint&gt; elements (attributes X, Y, Z, R, T, B, WD).
        /// </summary>
        public static StgFile Load(string path)
        {
            var file = new StgFile();
            foreach (var element in XDocument.Load(path).Root.Elements("Stub"))
            {
                var stub = new Stub { Name = (string)element.Attribute("Name"), StubType = (StageStubType)Enum.Parse(typeof(StageStubType), (string)element.Attribute("Type") ?? "Circle") };
                stub.Points.AddRange(element.Elements("Point").Select(ReadPoint));
                stub.DefPoints.AddRange(element.Elements("DefPoint").Select(ReadPoint));
                file.Stubs.Add(stub.Name, stub);
            }
            return file;
        }

        private static StagePoint ReadPoint(XElement e)
        {
            float F(string name) => (float?)e.Attribute(name) ?? 0f;
            return new StagePoint((int?)e.Attribute("X") ?? 0, (int?)e.Attribute("Y") ?? 0, F("Z"), F("R"), F("T"), F("B"), F("WD"));
        }
    }

    public static class StageController
    {
        /// <summary>Lays fields on a square grid of the given spacing over the stub, row by row; no stub has no fields.</summary>
        public static IEnumerable<StageField> CreateStageFields(Stub source, float fieldWidth, float fieldHeight, float spacing)
        {
            if (source == null)
                yield break;
            var p = source.DefPoints;
            double cx, cy, radius = double.MaxValue, minX, maxX, minY, maxY;
            if (source.StubType == StageStubType.Circle && p.Count == 3)
            {
                double ax = p[0].X_Coordinate, ay = p[0].Y_Coordinate, bx = p[1].X_Coordinate, by = p[1].Y_Coordinate, qx = p[2].X_Coordinate, qy = p[2].Y_Coordinate;
                double d = 2 * (ax * (by - qy) + bx * (qy - ay) + qx * (ay - by));
                cx = ((ax * ax + ay * ay) * (by - qy) + (bx * bx + by * by) * (qy - ay) + (qx * qx + qy * qy) * (ay - by)) / d;
                cy = ((ax * ax + ay * ay) * (qx - bx) + (bx * bx + by * by) * (ax - qx) + (qx * qx + qy * qy) * (bx - ax)) / d;
                radius = Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy));
                minX = cx - radius; maxX = cx + radius; minY = cy - radius; maxY = cy + radius;
            }
            else
            {
                minX = p.Min(q => q.X_Coordinate); maxX = p.Max(q => q.X_Coordinate);
                minY = p.Min(q => q.Y_Coordinate); maxY = p.Max(q => q.Y_Coordinate);
                cx = (minX + maxX) / 2; cy = (minY + maxY) / 2;
            }
            double step = spacing > 0 ? spacing : Math.Max(fieldWidth, fieldHeight);
            var template = p[0];
            int index = 0;
            for (double y = minY + step / 2; y <= maxY; y += step)
                for (double x = minX + step / 2; x <= maxX; x += step)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius)
                        yield return new StageField
                        {
                            Index = index++,
                            StageFieldCenterPoint = new StagePoint((int)Math.Round(x), (int)Math.Round(y), template.Z_Value, template.R_Value, template.T_Value, template.B_Value, template.WorkingDistance)
                        };
        }
    }
}
