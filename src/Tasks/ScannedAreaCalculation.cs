/*
 * Keeps a running total of sample area covered while fields are analysed, each field split into a
 * square grid of e-fields. Callers use FieldStarted for each field, UpdateScannedEfieldArea for
 * each particle, EfieldEnded after each e-field and AnalysisFinished at the end. _currentEField,
 * the particle count and the partial area carry over between these calls. TotalAreaScannedChanged
 * is raised with the total after FieldStarted, EfieldEnded and AnalysisFinished.
 */
using System;
using RAFA.Properties;
using ThermoScientific.Utils.Geometry;

namespace RAFA.Tasks
{
    public class ScannedAreaCalculation
    {
        private readonly uint _particlePerFieldLimit;
        private float _currentEfieldAreaScanned;
        private Position[] _upperLefts;
        private float _eFieldWidthHeight;
        private float _eFieldArea;
        private int _currentEField;
        private int _particlesInEfield;
        private float _totalAreaScanned;

        public float TotalAreaScanned => _totalAreaScanned;

        public event Action<float> TotalAreaScannedChanged;

        public ScannedAreaCalculation(double fieldSize, int numEFields, uint particlePerFieldLimit)
        {
            _particlePerFieldLimit = particlePerFieldLimit;
            NumEFields = numEFields;
            FieldSize = fieldSize;
        }

        public double FieldSize { get; }
        public int NumEFields { get; }

        public void FieldStarted(Position fieldCenter)
        {
            _currentEField = 0;
            _particlesInEfield = 0;

            // Example: FieldSize 100 and NumEFields 2 give 4 e-fields of area 2500 and side 50. A
            // center at (0,0) puts the upper lefts, row by row, at (-50,50), (0,50), (-50,0) and
            // (0,0).
            var numEfieldsInSingleField = NumEFields*NumEFields;
            _upperLefts = new Position[numEfieldsInSingleField];
            var fieldAreaInSquareMicrons = FieldSize*FieldSize;
            _eFieldArea = (float) (fieldAreaInSquareMicrons / numEfieldsInSingleField);
            _eFieldWidthHeight = (float) Math.Sqrt(_eFieldArea);

            var fieldCenterToUpperLeft = new Position((float) (fieldCenter.X - Math.Sqrt(fieldAreaInSquareMicrons)/2.0),
                (float) (fieldCenter.Y + Math.Sqrt(fieldAreaInSquareMicrons)/2.0));

            var position = 0;
            for (var i = 0; i < NumEFields; i++)
            {
                for (var j = 0; j < NumEFields; j++)
                {
                    _upperLefts[position] = new Position(fieldCenterToUpperLeft.X + j*_eFieldWidthHeight,
                        fieldCenterToUpperLeft.Y - i*_eFieldWidthHeight);
                    position++;
                }
            }

            TotalAreaScannedChanged?.Invoke(TotalAreaScanned);
        }

        public void UpdateScannedEfieldArea(Position particleCenter, float particleWidth, float particleHeight)
        {
            _particlesInEfield++;
            var particleRightBottom = new Position(particleCenter.X + particleWidth/2, particleCenter.Y - particleHeight/2);
            // Height runs from the e-field's top edge down to the particle's bottom edge, capped
            // at the e-field side, and covers the full width. Example: side 50, top 50, center Y
            // 20 and height 10 give bottom 15, height 35 and area 1750. Each call replaces the
            // stored area.
            float particleActualHeight = _upperLefts[_currentEField].Y - particleRightBottom.Y;

            if (particleActualHeight > _eFieldWidthHeight)
            {
                particleActualHeight = _eFieldWidthHeight;
            }

            var particleActualArea = particleActualHeight*_eFieldWidthHeight;
            _currentEfieldAreaScanned = particleActualArea;
        }

        public void EfieldEnded()
        {
            _currentEField++;
            // When the particle limit was reached, only the band down to the last particle counts;
            // otherwise the whole e-field does. With a limit of 0 the first branch is always
            // taken.
            if (_particlesInEfield >= _particlePerFieldLimit)
            {
                _totalAreaScanned = _totalAreaScanned + _currentEfieldAreaScanned;
            }
            else
            {
                _totalAreaScanned = _totalAreaScanned + _eFieldArea;
            }

            _particlesInEfield = 0;
            _currentEfieldAreaScanned = 0;
            TotalAreaScannedChanged?.Invoke(TotalAreaScanned);
        }

        /// <summary>
        ///     Use this method to add the area of the efield that was sampled during the last particle analyses. Should be called
        ///     after all particles were
        ///     anlyzed.
        /// </summary>
        public void AnalysisFinished()
        {
            // Adds the partial area without the limit check. EfieldEnded has already zeroed it, so
            // only area recorded since the last EfieldEnded counts.
            _totalAreaScanned = _totalAreaScanned + _currentEfieldAreaScanned;
            TotalAreaScannedChanged?.Invoke(TotalAreaScanned);
        }
    }
}
