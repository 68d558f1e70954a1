/*
 * Four load-balancing choices; an unset value reads as BreadthFirst, which is 0.
 */
namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class V2
        {
            public enum SessionHostLoadBalancingAlgorithm  {  BreadthFirst, DepthFirst, Persistent, MultiplePersistent }
        }
    }
}
