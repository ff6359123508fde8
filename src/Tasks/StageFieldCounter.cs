/*
 * Orders stage field indices to visit, from the starting index up to _count - 1 and then from
 * starting - 1 down to 0. Example: count 5 and start 2 yield 2, 3, 4, 1, 0. CalculateNextField
 * returns true once the sequence is done. With count 0 or 1, AsEnumeration yields only the
 * starting index.
 */
using System.Collections.Generic;

namespace RAFA.Tasks
{
    public class StageFieldCounter
    {
        private int _count;
        public int stageFieldIndex;
        private int startingField;
        private bool fieldsDecending;

        public void Initialize(int count, int starting)
        {
            _count = count;
            startingField = starting;
            stageFieldIndex = startingField;
        }

        public bool CalculateNextField()
        {

            if (_count == 0 || _count == 1)
            {
                return true;
            }

            if (fieldsDecending)
            {
                stageFieldIndex--;

                if (stageFieldIndex < 0)
                {
                    return true;
                }
            }
            else
            {
                stageFieldIndex++;

                if (_count <= stageFieldIndex)
                {
                    fieldsDecending = true;
                    // A start of 0 gives -1 here, so an ascending run from 0 ends with no
                    // descending part.
                    stageFieldIndex = startingField - 1;
                    if (stageFieldIndex < 0)
                        return true;
                }
            }
            return false;
        }

        public IEnumerable<int> AsEnumeration()
        {
            do
            {
                yield return stageFieldIndex;
            } while (!CalculateNextField());
        }
    }
}
