/*
 * Protobuf data contracts for a popup and the context needed to route its answer. Each wrapper
 * pairs a Popup with the answering character's entity unique id and an OnAnswer string, and the
 * script variant also carries the script entity's unique id.
 */
using System.Collections.Generic;
using UnityEngine;
using ProtoBuf;
using Artemis;
using SelleMex.Data.Skill;

namespace SelleMex.Data.Skill {
    [ProtoContract]
    public class Popup {
        /// <summary>
        /// The member numbers, not the declaration order, define the wire format: Options is 2, and
        /// Id, Source and Text are 4 to 6. Do not renumber them.
        /// </summary>
        [ProtoMember(1)]
        public string Title;
        [ProtoMember(4)]
        public string Id;
        [ProtoMember(5)]
        public PopupSource Source;
        [ProtoMember(6)]
        public string Text;
        [ProtoMember(2, OverwriteList = true)]
        public List<string> Options;
    }

    [ProtoContract]
    public class SkillPopupAndContext {
        [ProtoMember(1)]
        public Popup Popup;
        [ProtoMember(2)]
        public long CharacterThatAnswersEntityUniqueId;
        [ProtoMember(3)]
        public string OnAnswer;
    }

    [ProtoContract]
    public class ScriptPopupAndContext {
        [ProtoMember(1)]
        public Popup Popup;
        [ProtoMember(2)]
        public long CharacterThatAnswersEntityUniqueId;
        [ProtoMember(3)]
        public string OnAnswer;
        [ProtoMember(4)]
        public long ScriptEntityUniqueId;
    }
}
