/*
 * Protobuf contracts for opportunity definitions (groups of entries with show events and
 * conditions) and for one player's progress. PlayerOpportunities keeps three id collections
 * (known, tracked and completed), creates each one when first needed, and raises change events
 * only when a collection actually changes. AddKnown, MarkTracked and MarkCompleted move ids
 * between these collections, while the Is... and group queries read them for OpportunityProcessor.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace SelleMex.Data.Opportunities {
    [ProtoContract()]
    public class Opportunity {
        [ProtoMember (1)]
        public int Id;

        [ProtoMember (2)]
        public string Text;
    }

    [ProtoContract()]
    public class OpportunityGroup {
        public OpportunityGroup () {
        }

        [ProtoMember (1)]
        public string Id;

        [ProtoMember (2, OverwriteList = true)]
        public List<OpportunityGroupEntry> Entries;
    }

    [ProtoContract()]
    public class OpportunityGroupEntry {
        [ProtoMember (1)]
        public string Id;

        [ProtoMember (2)]
        public string Text;

        // if IsAdditional=true then entry can be shown simultaneously for other entries of group
        // which did not become completely yet
        // Note that opportunities of the group could be shown only if all not additional entries were completed
        [ProtoMember (3)]
        public bool IsAdditional;

        // this is the opportunity will be shown when this event comes
        [ProtoMember (4)]
        public string ShowEvent;

        // this is additional condition which could be like has_some_stuff=value and gets started only after
        // showEvent comes from tag_triggered or this showEvent is only for show condition
        [ProtoMember (5)]
        public string Condition;
    }

    // these are definitions for opportinities
    // in most cases, these could be downloaded by client without any problem because this is dict of available events
    // and nothing more
    [ProtoContract()]
    public class OpportunityDefinitions {
        [ProtoMember (1, OverwriteList = true)]
        public List<OpportunityGroup> Groups;
    }

    [ProtoContract()]
    public class PlayerOpportunities {
        [ProtoMember (1)]
        public int KnownOpportunityLimit = 5;

        [ProtoMember (2, OverwriteList = true)]
        public List<string> TrackedOpportunityIds;

        [ProtoMember (3, OverwriteList = true)]
        public HashSet<string> KnownOpportunityIds;

        [ProtoMember (4, OverwriteList = true)]
        public HashSet<string> CompletedOpportunityIds;

        /// <summary>
        /// Maximum number of tracked ids; when a new id pushes the count past it, MarkTracked drops
        /// the oldest one.
        /// </summary>
        [ProtoMember (5)]
        public int TrackedOpportunityLimit;

        public event Action EvOnTrackedUpdated;

        public event Action<string> EvOnCompleted;

        public event Action EvOnKnownUpdated;

        public event Action<string> EvOnNew;

        public IEnumerable<string> EnumKnownOpportunities () {
            if (KnownOpportunityIds != null) {
                foreach (var id in KnownOpportunityIds) {
                    yield return id;
                }
            }
        }

        /// <summary>
        /// A null known set counts as zero.
        /// </summary>
        public bool CanKnowNewOpportunities () {
            return (KnownOpportunityIds != null ? KnownOpportunityIds.Count : 0) < KnownOpportunityLimit;
        }

        public bool IsCompleted (string id) {
            return (CompletedOpportunityIds != null) && CompletedOpportunityIds.Contains (id);
        }

        public bool IsTracked (string id) {
            return (TrackedOpportunityIds != null) && TrackedOpportunityIds.Contains (id);
        }

        public bool IsKnown (string id) {
            return (KnownOpportunityIds != null) && KnownOpportunityIds.Contains (id);
        }

        /// <summary>
        /// Removes the id from tracked and from known, raising each update event only if the id was
        /// there. It then adds the id to completed and raises EvOnCompleted only the first time.
        /// </summary>
        public void MarkCompleted (string id) {
            if ((TrackedOpportunityIds != null) && TrackedOpportunityIds.Remove (id)) {
                OnTrackedUpdated ();
            }
            if ((KnownOpportunityIds != null) && KnownOpportunityIds.Remove (id)) {
                OnKnownUpdated ();
            }
            if (CompletedOpportunityIds == null) {
                CompletedOpportunityIds = new HashSet<string> ();
            }
            if (CompletedOpportunityIds.Add (id)) {
                OnCompleted (id);
            }
        }

        void OnTrackedUpdated () {
            if (EvOnTrackedUpdated != null) {
                EvOnTrackedUpdated ();
            }
        }

        void OnCompleted (string id) {
            if (EvOnCompleted != null) {
                EvOnCompleted (id);
            }
        }

        void OnKnownUpdated () {
            if (EvOnKnownUpdated != null) {
                EvOnKnownUpdated ();
            }
        }

        void OnNew (string id) {
            if (EvOnNew != null) {
                EvOnNew (id);
            }
        }

        /// <summary>
        /// True as soon as any entry of the group is known; a null group or a null entry list gives
        /// false.
        /// </summary>
        public bool IsAnyOfGroupKnown (OpportunityGroup group) {
            if ((group != null) && (group.Entries != null)) {
                foreach (var entry in group.Entries) {
                    if (IsKnown (entry.Id)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null group, a null entry list, or a group whose entries are all additional counts as
        /// fully completed.
        /// </summary>
        public bool HasCompletedAllNonAdditionalFromGroup (OpportunityGroup group) {
            if ((group == null) || (group.Entries == null)) {
                return true;
            }
            for (var i = 0; i < group.Entries.Count; i++) {
                if ((!group.Entries[i].IsAdditional) && (!IsCompleted (group.Entries[i].Id))) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// EvOnKnownUpdated and EvOnNew fire only when the id is new to the known set, but the id
        /// is always passed to MarkTracked, which ignores ids already tracked.
        /// </summary>
        public void AddKnown (string id) {
            if (KnownOpportunityIds == null) {
                KnownOpportunityIds = new HashSet<string> ();
            }
            if (KnownOpportunityIds.Add (id)) {
                OnKnownUpdated ();
                OnNew (id);
            }
            MarkTracked (id);
        }

        public void UnMarkTracked (string id) {
            // Leaves the list non-null afterwards; the event fires only when the id was tracked.
            if (TrackedOpportunityIds == null) {
                TrackedOpportunityIds = new List<string> ();
            }
            if (!TrackedOpportunityIds.Contains (id)) {
                return;
            }
            TrackedOpportunityIds.Remove (id);
            OnTrackedUpdated ();
        }

        public void MarkTracked (string id) {
            if (TrackedOpportunityIds == null) {
                TrackedOpportunityIds = new List<string> ();
            }
            if (TrackedOpportunityIds.Contains (id)) {
                return;
            }
            // The oldest id goes first: with a limit of 2 and [a, b] tracked, tracking c gives [b,
            // c].
            TrackedOpportunityIds.Add (id);
            if (TrackedOpportunityIds.Count > TrackedOpportunityLimit) {
                TrackedOpportunityIds.RemoveAt (0);
            }
            OnTrackedUpdated ();
        }
    }
}
