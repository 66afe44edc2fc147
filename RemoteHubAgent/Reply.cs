/*
 * Describes the replies the agent receives: a flat Reply with lowercase names and optional arrays
 * of pending sessions, events and file requests. It also defines an exception that keeps a
 * request's status code.
 */
using System;
using System.Collections.Generic;

namespace RemoteHubAgent
{
    internal class Reply
    {
        public string code { get; set; }
        public string videoCodec { get; set; }
        public bool requestKeyFrame { get; set; }
        public bool ok { get; set; }
        public string deviceId { get; set; }
        public string heartbeatToken { get; set; }
        public string error { get; set; }
        public string state { get; set; }
        public string transport { get; set; }
        /// <summary>
        /// Sessions listed in the reply, one Pending per entry, each with its id, state, requester,
        /// organization and input or cursor options.
        /// </summary>
        public Pending[] sessions { get; set; }
        public Dictionary<string, object>[] events { get; set; }
        public FileRequest[] fileRequests { get; set; }
        public string connectionMode { get; set; }
    }

    internal class Pending
    {
        public string organizationName { get; set; }
        public string videoCodec { get; set; }
        public string sessionId { get; set; }
        public string email { get; set; }
        public string state { get; set; }
        public bool clientCursor { get; set; }
        public bool separateInput { get; set; }
    }

    internal sealed class AgentRequestException : Exception
    {
        /// <summary>
        /// Status code the failed request returned, kept apart from the message text.
        /// </summary>
        public readonly int Status;
        public AgentRequestException(int status, string message) : base(message) { Status = status; }
        /// <summary>
        /// True only for status 409 with exactly this message; a 409 with any other wording, or
        /// this message under another status, gives false.
        /// </summary>
        internal bool CodecTransitionConflict { get { return Status == 409 && Message == "Video fallback must be negotiated"; } }
    }
}
