/*
 * Plain data row holding a snapshot's name, ID, a date and a VM-match flag.
 */
using System;

namespace WVDAdmin
{
    public class SnapshotSelector
    {
        public string Name { get; set; }
        public string SnapshotId { get; set; }
        public bool MatchedToVm { get; set; }
        public DateTime Date { get; set; }
    }   
}
