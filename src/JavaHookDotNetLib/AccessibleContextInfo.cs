/*
 * Carries one accessible element's name, English role and state text, index in its parent, child
 * count and bounding rectangle, copied from the native struct and returned across the service
 * boundary. Marked [Serializable], so WCF serializes it by its fields, here the compiler-generated
 * backing fields of the auto-properties. The Is* properties test the state text for fixed state
 * words. GetHashCode folds the state constants and every property into one 31-based hash.
 */
using System;
using System.Linq;

namespace DorbeTo.Hook
{
    // シリアライズ可能にする
    [System.Serializable]
    public class AccessibleContextInfo
    {
        public string RoleEnUS { get; set; }
        public string Name { get; set; }

        public string StatusEnUS { get; set; }
        public int IndexInParent { get; set; }
        public int ChildrenCount { get; set; }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public const string StatesChecked = "checked";
        public const string StatesEnabled = "enabled";
        public const string StatesVisible = "visible";


        /// <summary>
        /// Substring test on StatusEnUS: a value such as "enabled,focusable,visible" gives true. A
        /// null StatusEnUS throws NullReferenceException. IsChecked and IsVisible work the same
        /// way.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return StatusEnUS.Contains(StatesEnabled);

            }
        }

        public bool IsChecked
        {
            get
            {
                return StatusEnUS.Contains(StatesChecked);
            }
        }

        public bool IsVisible
        {
            get
            {
                return StatusEnUS.Contains(StatesVisible);
            }
        }

        /// <summary>
        /// Starts at 1 and for each term computes 31 * result + term, in int arithmetic that wraps
        /// on overflow unless checked arithmetic is enabled. After the first term, result is 31
        /// plus the hash of "checked". Null strings add 0, and ints add their own value.
        /// </summary>
        public override int GetHashCode()
        {
            int prime = 31;
            int result = 1;
            result = prime * result + GetIncrementForHashCode(StatesChecked);
            result = prime * result + GetIncrementForHashCode(StatesEnabled);
            result = prime * result + GetIncrementForHashCode(StatesVisible);
            result = prime * result + GetIncrementForHashCode(ChildrenCount);
            result = prime * result + GetIncrementForHashCode(Height);
            result = prime * result + GetIncrementForHashCode(IndexInParent);
            result = prime * result + GetIncrementForHashCode(Name);
            result = prime * result + GetIncrementForHashCode(RoleEnUS);
            result = prime * result + GetIncrementForHashCode(StatusEnUS);
            result = prime * result + GetIncrementForHashCode(Width);
            result = prime * result + GetIncrementForHashCode(X);
            result = prime * result + GetIncrementForHashCode(Y);
            return result;
        }

        public override string ToString()
        {
            // Only role, name, states, index and child count appear; the rectangle is left out.
            return string.Format("AccessibleContextInfo [role={0}, name={1}, states_en_US={2}, indexInParent={3}, childrenCount={4}]", RoleEnUS, Name, StatusEnUS, IndexInParent, ChildrenCount);
        }

        private int GetIncrementForHashCode(string element) => element?.GetHashCode() ?? 0;

        private int GetIncrementForHashCode(int element) => element;

    }

 
}
