/*
 * Walks a tree of NetworkInfo nodes depth-first, yielding each node before its descendants, lazily
 * as the caller enumerates.
 */
using System.Collections.Generic;
using Calmedor.Core.Backend.Api;

namespace NetworkInfoExtensions
{
    internal static class FlattenExtensions
    {
        public static IEnumerable<NetworkInfo> Flatten(this IEnumerable<NetworkInfo> networkInfos)
        {
            foreach (NetworkInfo networkInfo in networkInfos)
            {
                yield return networkInfo;

                // Recursion nests one iterator per tree level, and children are visited only for
                // nodes reporting HasChildren.
                if (networkInfo.HasChildren)
                    foreach (NetworkInfo childNetworkInfo in networkInfo.Children.Flatten())
                        yield return childNetworkInfo;
            }
        }
    }
}
