/*
 * Reduces a list to evenly spaced picks so a long lookup list becomes a fixed-size sample. A null
 * list throws ArgumentNullException, and an empty list gives an empty sample.
 */
using System;
using System.Collections.Generic;

namespace QuasaBex.WorkTasks.ViewModels.LookupHelper
{
    public class SystematicSampling : ISamplingStrategy
    {
        public IList<T> Sample<T>(IList<T> fullArray)
        {
            if (fullArray == null)
            {
                throw new ArgumentNullException("fullArray");
            }

            List<T> sampleFormLookUpList = new List<T>();
            int countOfFullArray = fullArray.Count;

            // An empty list has nothing to pick, so its sample is empty.
            if (countOfFullArray == 0)
            {
                return sampleFormLookUpList;
            }

            // The spacing between picks: 2000 elements give a step of 2 and indices 0, 2, …, 1998,
            // while 500 elements give a step of 0.5 and indices 0, 0, 1, 1, …, so each element
            // appears twice.
            float step = countOfFullArray / 1000f;

            for (int index = 0; index < 1000; index++)
            {
                sampleFormLookUpList.Add(fullArray[(int)(step * index)]);
            }

            // The last element is added after the 1000 picks, so a non-empty input always yields
            // 1001 items.
            sampleFormLookUpList.Add(fullArray[countOfFullArray - 1]);

            return sampleFormLookUpList;
        }
    }
}
