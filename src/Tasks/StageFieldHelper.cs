/*
 * Chooses where a traversal of stage fields begins. For a circular stub defined by three points,
 * it computes the centre of the circle through them and picks the field whose centre is nearest;
 * for any other stub it takes the middle list index. CreateFieldCounterStartingInTheMiddle hands
 * that index and the field count to a new StageFieldCounter.
 */
using System;
using System.Collections.Generic;
using ThermoScientific.File.Stage;
using Point = (double X, double Y); // WPF's Point does not load off Windows

namespace RAFA.Tasks
{
    public static class StageFieldHelper
    {
        public static StageFieldCounter CreateFieldCounterStartingInTheMiddle(Stub stub, System.Collections.Generic.List<StageField> stageFields)
        {
            int middleIndex = GetMiddleFieldIndex(stub, stageFields);
            var fieldCounter = new StageFieldCounter();
            fieldCounter.Initialize(stageFields.Count, middleIndex);

            return fieldCounter;
        }

        public static int GetMiddleFieldIndex(Stub stub, List<StageField> stageFields)
        {
            int result;
            // Only a circle with exactly three definition points uses geometry. Otherwise Count /
            // 2 is used: 7 fields give 3, 8 give 4, and an empty list gives 0.
            if (stub.StubType == StageStubType.Circle && stub.DefPoints.Count == 3)
            {
                var pt0 = new Point(
                    stub.DefPoints[0].X_Coordinate,
                    stub.DefPoints[0].Y_Coordinate);

                var pt1 = new Point(
                    stub.DefPoints[1].X_Coordinate,
                    stub.DefPoints[1].Y_Coordinate);

                var pt2 = new Point(
                    stub.DefPoints[2].X_Coordinate,
                    stub.DefPoints[2].Y_Coordinate);

                Point midPoint = circleCenter(pt0, pt1, pt2);
                result = FindNearestValue(midPoint, stageFields);
            }
            else
                result = stageFields.Count / 2;

            return result;

        }

        /// <summary>
        /// Intersects the perpendicular bisectors of AB and BC. Example: A(0,0), B(2,0), C(0,2)
        /// take the first branch, giving X = midAB.X = 1, slopeBC_Half = 2 / -2 = -1 and Y = 1 + (1
        /// - 1) / -1 = 1, so the centre is (1,1).
        /// </summary>
        private static Point circleCenter(Point A, Point B, Point C)
        {
            // slopeAB and slopeBC hold Y differences and the denom values hold X differences; the
            // _Half values below are the slopes themselves.
            double slopeAB = B.Y - A.Y;
            double denomAB = B.X - A.X;

            double slopeBC = C.Y - B.Y;
            double denomBC = C.X - B.X;

            Point center = new Point(0, 0);

            // Computed before the case checks; with doubles, a zero denominator yields infinity or
            // NaN rather than an exception.
            double slopeAB_Half = slopeAB / denomAB;
            double slopeBC_Half = slopeBC / denomBC;

            var midAB = new Point((A.X + B.X) / 2, (A.Y + B.Y) / 2);
            var midBC = new Point((B.X + C.X) / 2, (B.Y + C.Y) / 2);

            // A horizontal chord has a vertical bisector, which fixes X at its midpoint; a
            // vertical chord has a horizontal bisector, which fixes Y. The other bisector then
            // supplies the remaining coordinate.
            if (slopeAB == 0)/* A and B lie on the same horizontal line */
            {

                center.X = midAB.X;

                if (denomBC == 0)
                {
                    center.Y = midBC.Y;
                }
                else
                {
                    center.Y = midBC.Y + ((midBC.X - center.X) / slopeBC_Half);
                }
            }
            else if (slopeBC == 0)/* B and C lie on the same horizontal line */
            {

                center.X = midBC.X;

                if (denomAB == 0)
                {
                    center.Y = midAB.Y;
                }
                else
                {
                    center.Y = midAB.Y + ((midAB.X - center.X) / slopeAB_Half);
                }
            }
            else if (denomAB == 0) /* A and B lie on the same vertical line */
            {
                center.Y = midAB.Y;
                center.X = (slopeBC_Half) * (midBC.Y - center.Y) + midBC.X;
            }
            else if (denomBC == 0) /* B and C lie on the same vertical line */
            {
                center.Y = midBC.Y;
                center.X = (slopeAB_Half) * (midAB.Y - center.Y) + midAB.X;
            }
            else
            {
                // General case: X solves both bisector equations, then Y comes from the AB
                // bisector, whose slope is -1 / slopeAB_Half.
                center.X = ( slopeAB_Half* slopeBC_Half* ( midAB.Y-midBC.Y ) - slopeAB_Half*midBC.X + slopeBC_Half*midAB.X)/(slopeBC_Half- slopeAB_Half);
                center.Y = midAB.Y - (center.X - midAB.X) / slopeAB_Half;
            }
            return center;
        }


        private static int FindNearestValue( Point center, List<StageField> fieldList)
        {
            int result = 0;
            double minDistance = double.MaxValue;
            for (int i = 0; i < fieldList.Count; i++)
            {
                // Squared distance is enough for comparison and skips the square root; the strict
                // less-than keeps the earliest field on ties, and an empty list returns 0.
                var distance = Math.Pow(center.X - fieldList[i].StageFieldCenterPoint.X_Coordinate, 2) + Math.Pow(center.Y - fieldList[i].StageFieldCenterPoint.Y_Coordinate, 2);
                if (distance < minDistance)
                {
                    result = i;
                    minDistance = distance;
                }
            }

            return result;
        }
    }
}
