/*
 * Plain property bags with no logic, one per JSON response shape. Each list response is wrapped in
 * a class whose single property holds the array under its key. Chat history nests twice:
 * HistoricalChatTranscript, then ChatTranscript, then a list of Transcript. Event is one flat
 * class used for every entry of a NextEvent batch.
 */
using System;
using System.Collections.Generic;

namespace VelreRa.Nice
{
    // CXone REST response shapes read by NiceFunctions and NiceAgentAPI; names follow the JSON keys.
    public class NiceConfiguration { public string token_endpoint { get; set; } }
    public class Token { public string access_token { get; set; } }
    /// <summary>
    /// Links has no properties, so it carries no data from whatever object it is bound to.
    /// </summary>
    public class Links { }

    public class Agent
    {
        public int agentId { get; set; }
        public string userName { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public int teamId { get; set; }
        public int profileId { get; set; }
    }
    public class ListAgents { public List<Agent> agents { get; set; } }

    public class SessionID { public string sessionid { get; set; } }

    public class Event
    {
        public string Type { get; set; }
        public string CurrentState { get; set; }
        public string CurrentOutReason { get; set; }
        /// <summary>
        /// IsAcw is kept as text while AgentMuted is bound as a boolean, so readers of IsAcw
        /// compare strings rather than test a flag.
        /// </summary>
        public string IsAcw { get; set; }
        public bool AgentMuted { get; set; }
        public string Status { get; set; }
        public string ContactID { get; set; }
        public string MasterID { get; set; }
        public string ANI { get; set; }
        public string DNIS { get; set; }
        public string Skill { get; set; }
        public string ScreenPopUrl { get; set; }
        public string DisconnectCode { get; set; }
        public string RoomId { get; set; }
        public string FromAddress { get; set; }
        public string PointOfContactAddress { get; set; }
        public string CustomData { get; set; }
        public string Label { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// When the response has no timestamp, this stays at DateTime.MinValue rather than null,
        /// because the property is a non-nullable struct.
        /// </summary>
        public DateTime TimeStamp { get; set; }
        public string PartyType { get; set; }
    }
    public class NextEvent
    {
        public string sessionId { get; set; }
        /// <summary>
        /// This stays null when a response has no events key, so callers need a null check before
        /// they iterate.
        /// </summary>
        public List<Event> events { get; set; }
    }
    public class chatMessages { public string chatSession { get; set; } }

    public class UnavailableCode
    {
        public int outStateId { get; set; }
        public string outStateName { get; set; }
    }
    public class lstunavailableCodes { public List<UnavailableCode> unavailableCodes { get; set; } }

    public class Disposition
    {
        public int dispositionId { get; set; }
        public string dispositionName { get; set; }
    }
    public class Dispositions { public List<Disposition> dispositions { get; set; } }

    public class Transcript
    {
        public string text { get; set; }
        public DateTime timestamp { get; set; }
        public string partyType { get; set; }
    }
    public class ChatTranscript { public List<Transcript> transcript { get; set; } }
    /// <summary>
    /// The nesting is two-level: this outer object's transcript property holds a ChatTranscript,
    /// whose own transcript property is the list of lines.
    /// </summary>
    public class HistoricalChatTranscript { public ChatTranscript transcript { get; set; } }

    public class Skill
    {
        public int skillId { get; set; }
        public string skillName { get; set; }
        public string mediaTypeId { get; set; }
        public string mediaTypeName { get; set; }
        public bool isOutbound { get; set; }
    }
    public class Skills { public List<Skill> skills { get; set; } }

    public class AddressBookEntry
    {
        public string firstName { get; set; }
        public string phone { get; set; }
    }
    public class AddressBook
    {
        public string addressBookId { get; set; }
        public string addressBookName { get; set; }
        public List<AddressBookEntry> addressBookEntries { get; set; }
    }
    public class AddressBooks { public List<AddressBook> addressBooks { get; set; } }
    /// <summary>
    /// This holds the single address book, with its entries, for a one-book request; AddressBooks
    /// is the wrapper for the list of many.
    /// </summary>
    public class AddressBookDetail { public AddressBook addressBook { get; set; } }
}

namespace VelreRa.Models
{
    /// <summary>
    /// Feature has no members, so it carries no data.
    /// </summary>
    public class Feature { }
}
