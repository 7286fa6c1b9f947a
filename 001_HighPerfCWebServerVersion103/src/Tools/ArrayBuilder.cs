/*
 * Collects appended arrays as separate chunks in a linked list and joins them only when asked,
 * keeping a running element count so each ToArray can size its result once. The public Append
 * overloads store a copy (a clone of the whole array, or a freshly copied slice), so later changes
 * to the caller's array do not reach the stored chunks.
 */
using System;
using System.Collections.Generic;

namespace NorvaVio.Server.Tools
{
    /// <summary>
    /// Dynamic array.
    /// This class is not multi-threading safe.
    /// </summary>
    /// <typeparam name="Type"></typeparam>
    class ArrayBuilder<Type>
    {
        /// <summary>
        /// Count of added items
        /// </summary>
        public int entryCount
        {
            get { return _entryCount; }
        }

        public void Clear()
        {
            buildList.Clear();
            	// Resetting the count with the list makes a later ToArray return an empty array.
            	_entryCount = 0;
        }

        public void Append(Type entryToAppend)
        {
            Append(new Type[]{entryToAppend});
        }

        public void Append(Type[] arrayToAppend)
        {
            Append(arrayToAppend, true);
        }

        void Append(Type[] arrayToAppend, bool clone)
        {
            // Only the slice overload passes false, because its array is already a private copy
            // and needs no second one.
            buildList.AddLast(clone ? (Type[])arrayToAppend.Clone() : arrayToAppend);
            _entryCount += arrayToAppend.Length;
        }

        public void Append(Type[] arrayToAppend, int start)
        {
            Append(arrayToAppend, start, arrayToAppend.Length - start);
        }

        public void Append(Type[] arrayToAppend, int start, int length)
        {
            // A zero length returns before the bounds checks, so nothing is stored even when start
            // lies past the end.
            if (length == 0)
                return;
            if (length < 0)
                throw new Exception("Length must not be below zero");
            if (start + length > arrayToAppend.Length)
                throw new Exception("Passed array is too small to append demanded size");

            if (length > 0)
            {
                Type[] newArr = new Type[length];
                for (int cnt = 0; cnt < length; cnt++)
                    newArr[cnt] = arrayToAppend[start + cnt];

                Append(newArr, false);
            }
        }

        public Type[] ToArray()
        {
            Int32 dest = 0;
            Type[] newArr = new Type[entryCount];

            foreach (Type[] arrayItem in buildList)
            {
                arrayItem.CopyTo(newArr, dest);
                dest += arrayItem.Length;
            }

            return newArr;
        }

        public Type[] ToArray(Int32 start, Int32 length)
        {
        	// Requests that reach past the last appended element throw before anything is copied.
        	if(start + length > _entryCount)
        		throw new Exception("Requested size is langer than array elements");
            Int32 pos = 0;
            Int32 dest = 0;
            Type[] newArr = new Type[length];
            
            foreach (Type[] arrayItem in buildList)
            {
                // Example: with chunks of 3 and 4 elements, start 5 and length 2, the first chunk
                // is skipped (pos becomes 3), and copying starts at index 2 of the second chunk
                // and takes its indices 2 and 3.
                if(pos + arrayItem.Length <= start)
                {
                	pos += arrayItem.Length;
                	continue;
                }
                
                for(int cnt = Math.Max(start - pos, 0) ; cnt < arrayItem.Length && dest < length ; cnt++)
                {
                	newArr[dest] = arrayItem[cnt];
                	dest++;
                }
                pos += arrayItem.Length;
                
                if(dest == length)
                	break;
            }

            return newArr;
        }

        #region private

        private int _entryCount;
        private LinkedList<Type[]> buildList = new LinkedList<Type[]>();

        #endregion
    }
}
