/*
 * Breadth-first walk from start that skips edges rejected by cutEdge and stops at maximum cells,
 * flagging TooLarge. The caller's visited set is filled in across calls, so repeated calls split
 * one graph into separate pieces. A start that has already been visited returns an empty list.
 */
using System;
using System.Collections.Generic;
namespace TorpedoControl
{
    /// <summary>Separates grid failure from a budgeted traversal safely.</summary>
    public static class Connectivity
    {
        public static (List<T> Blocks,bool TooLarge)Collect<T>(T start,
            Func<T,IEnumerable<T>> neighbors,Func<T,T,bool> cutEdge,
            HashSet<T> visited,int maximum=100000)
        {
            var result=new List<T>();if(!visited.Add(start))return(result,false);
            var queue=new Queue<T>();queue.Enqueue(start);
            while(queue.Count>0)
            {
                if(result.Count>=maximum)return(result,true);
                var cell=queue.Dequeue();result.Add(cell);
                foreach(var next in neighbors(cell))
                    if(!cutEdge(cell,next)&&visited.Add(next))queue.Enqueue(next);
            }
            return(result,false);
        }
    }
}
