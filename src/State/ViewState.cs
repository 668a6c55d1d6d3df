/*
 * Describes the view's state as a set of optional fields, serialized under camelCase JSON names. A
 * null field means the value is not set. This lets Merge lay a partial update over the current
 * state: fields present in the update win and the rest are kept. Reset builds a copy that keeps
 * the identity, login and chat data and clears the passing values. The Key enum and GetKeyString
 * name each field with the same text as its JSON property.
 */
using Newtonsoft.Json;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.Utils;
using System;
using System.Collections.Generic;

namespace WellaVik.State
{
    public class ViewState
    {
        /// <summary>
        /// One member per property below, in the same order; a new property needs a member here and
        /// a case in GetKeyString, or the switch throws for it.
        /// </summary>
        public enum Key
        {
            Status,
            AuthError,
            UserName,
            SideBarOpen,
            Notification,
            Login,
            PendingPrompt,
            ContextMenu,
            Workspaces,
            WorkspaceDetailList,
            KnowledgeSourceList,
            StackList,
            Agents,
            User,
            Chats,
            ActiveChatId,
            ChatHistory
        }

        /// <summary>
        /// Returns the same text as the matching JsonProperty name, so Key.SideBarOpen gives
        /// "sideBarOpen". A value outside the enum, such as one cast from an integer, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetKeyString(Key key)
        {
            switch (key)
            {
                case Key.Status: return "status";
                case Key.AuthError: return "authError";
                case Key.UserName: return "userName";
                case Key.SideBarOpen: return "sideBarOpen";
                case Key.Notification: return "notification";
                case Key.Login: return "login";
                case Key.PendingPrompt: return "pendingPrompt";
                case Key.ContextMenu: return "contextMenu";
                case Key.Workspaces: return "workspaces";
                case Key.WorkspaceDetailList: return "workspaceDetailList";
                case Key.KnowledgeSourceList: return "knowledgeSourceList";
                case Key.StackList: return "stackList";
                case Key.Agents: return "agents";
                case Key.User: return "user";
                case Key.Chats: return "chats";
                case Key.ActiveChatId: return "activeChatId";
                case Key.ChatHistory: return "chatHistory";
                default: throw new ArgumentOutOfRangeException(nameof(key), key, null);
            }
        }

        /// <summary>
        /// Status, SideBarOpen and ContextMenu are nullable, which lets Merge tell an unset value
        /// apart from false or the first enum member.
        /// </summary>
        [JsonProperty("status")]
        public ViewStatus? Status { get; set; }

        [JsonProperty("authError")]
        public string AuthError { get; set; }

        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("sideBarOpen")]
        public bool? SideBarOpen { get; set; }

        [JsonProperty("notification")]
        public ChatAction Notification { get; set; }

        [JsonProperty("login")]
        public LoginState Login { get; set; }

        [JsonProperty("pendingPrompt")]
        public string PendingPrompt { get; set; }

        [JsonProperty("contextMenu")]
        public ContextMenuType? ContextMenu { get; set; }

        [JsonProperty("workspaces")]
        public List<ListOption> Workspaces { get; set; }

        [JsonProperty("workspaceDetailList")]
        public List<ContextDetailReference> WorkspaceDetailList { get; set; }

        [JsonProperty("knowledgeSourceList")]
        public List<ListOption> KnowledgeSourceList { get; set; }

        [JsonProperty("stackList")]
        public List<ListOption> StackList { get; set; }

        [JsonProperty("agents")]
        public List<ListOption> Agents { get; set; }

        [JsonProperty("user")]
        public User User { get; set; }

        [JsonProperty("chats")]
        public List<ChatWorkspace> Chats { get; set; }

        [JsonProperty("activeChatId")]
        public string ActiveChatId { get; set; }

        [JsonProperty("chatHistory")]
        public List<ChatHistory> ChatHistory { get; set; }

        /// <summary>
        /// Returns a new object and leaves both inputs unchanged, though lists and other objects
        /// are shared by reference and not copied. Merge cannot clear a field: if this has UserName
        /// "u1" and other has null, the result keeps "u1", and if other has "u2", the result has
        /// "u2". Passing null for other throws a NullReferenceException.
        /// </summary>
        public ViewState Merge(ViewState other)
        {
            var merged = new ViewState();

            merged.Status = other.Status != null ? other.Status : Status;
            merged.AuthError = other.AuthError != null ? other.AuthError : AuthError;
            merged.UserName = other.UserName != null ? other.UserName : UserName;
            merged.SideBarOpen = other.SideBarOpen != null ? other.SideBarOpen : SideBarOpen;
            merged.Notification = other.Notification != null ? other.Notification : Notification;
            merged.Login = other.Login != null ? other.Login : Login;
            merged.PendingPrompt = other.PendingPrompt != null ? other.PendingPrompt : PendingPrompt;
            merged.ContextMenu = other.ContextMenu != null ? other.ContextMenu : ContextMenu;
            merged.Workspaces = other.Workspaces != null ? other.Workspaces : Workspaces;
            merged.WorkspaceDetailList = other.WorkspaceDetailList != null ? other.WorkspaceDetailList : WorkspaceDetailList;
            merged.KnowledgeSourceList = other.KnowledgeSourceList != null ? other.KnowledgeSourceList : KnowledgeSourceList;
            merged.StackList = other.StackList != null ? other.StackList : StackList;
            merged.Agents = other.Agents != null ? other.Agents : Agents;
            merged.User = other.User != null ? other.User : User;
            merged.Chats = other.Chats != null ? other.Chats : Chats;
            merged.ActiveChatId = other.ActiveChatId != null ? other.ActiveChatId : ActiveChatId;
            merged.ChatHistory = other.ChatHistory != null ? other.ChatHistory : ChatHistory;

            return merged;
        }

        /// <summary>
        /// Keeps Status, UserName, Login, User, the chat fields and WorkspaceDetailList, clears
        /// AuthError, Notification and PendingPrompt, and sets SideBarOpen to false and ContextMenu
        /// to Closed. The four option lists become empty lists when null, while
        /// WorkspaceDetailList, Chats and ChatHistory may stay null. Because false and Closed are
        /// set explicitly, merging a reset state over another one overwrites those two fields.
        /// </summary>
        public ViewState Reset()
        {
            return new ViewState()
            {
                Status = Status,
                AuthError = null,
                UserName = UserName,
                SideBarOpen = false,
                Notification = null,
                Login = Login,
                PendingPrompt = null,
                ContextMenu = ContextMenuType.Closed,
                Workspaces = Workspaces ?? new List<ListOption>(),
                WorkspaceDetailList = WorkspaceDetailList,
                KnowledgeSourceList = KnowledgeSourceList ?? new List<ListOption>(),
                StackList = StackList ?? new List<ListOption>(),
                Agents = Agents ?? new List<ListOption>(),
                User = User,
                Chats = Chats,
                ActiveChatId = ActiveChatId,
                ChatHistory = ChatHistory
            };
        }
    }
}
