/*
 * Pairs an item Id with its Index for ordering.
 */
using System;

namespace CalteTra.Model
{
    public  class SortModel
    {
        public int Id { get; set; }

        public int Index { get; set; }
    }
}
