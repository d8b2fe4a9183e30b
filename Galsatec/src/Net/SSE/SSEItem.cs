/*
 * Turns one raw server-sent event block into a typed item whose fields are read from its parsed
 * lines. The constructor trims the text and marks a block starting with ':' as a comment.
 * Otherwise it splits the lines into a key/value dictionary, in which the data line is parsed as
 * JSON. Parse then classifies the event by its event, action and stream_type values. For file
 * actions it checks that the share and file resolve and are valid, and logs a warning when they do
 * not. The public properties read from that dictionary; the data object, the files, the event id
 * and the updated fields are cached after their first successful lookup.
 */
using System;
using System.IO;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Utils;
using System.Collections.Generic;

namespace Galsatec.Net.SSE {
    internal class SSEItem {

        public string EventID {
            // Cached only once a non-empty id is found. Until then every read looks the id up
            // again and returns the empty string.
            get {
                if(_EventID.Length == 0 && EventDictionary != null) {
                    string? eventId = DictUtils.GetString(EventDictionary, "id");
                    if(!string.IsNullOrEmpty(eventId)) {
                        _EventID = eventId;
                    }
                }
                return _EventID;
            }
        }
        public bool HasEventID => !string.IsNullOrEmpty(EventID);
        public SSEItemType EventType { get; private set; }
        public string? Event => EventDictionary == null ? null : DictUtils.GetString(EventDictionary, "event");
        /// <summary>
        /// Action, StreamType and the notification fields come from the JSON data object, not from
        /// the top-level event lines.
        /// </summary>
        public string? Action => Data == null ? null : DictUtils.GetString(Data, "action");
        public string? StreamType => Data == null ? null : DictUtils.GetString(Data, "stream_type");
        public string? NotificationTitle => Data == null ? null : DictUtils.GetString(Data, "title");
        public string? NotificationBody => Data == null ? null : DictUtils.GetString(Data, "body");
        public GalsatecShare? InitialShare {
            get {
                // Not cached: every read looks the share id up in FileSystemManager again.
                if(Initial != null) {
                    Dictionary<string, object?>? dict = DictUtils.GetDictionary(Initial, "share");
                    if(dict != null) {
                        return FileSystemManager.ShareForId(DictUtils.GetString(dict, "id"));
                    }
                }
                return null;
            }
        }
        public GalsatecFile? InitialFile {
            get {
                // Cached only when construction succeeds, so a null result is tried again on the
                // next read. Construction needs InitialShare, so without a resolvable share this
                // stays null.
                if(_InitialFile == null) {
                    if(Initial != null) {
                        Dictionary<string, object?>? dict = DictUtils.GetDictionary(Initial, "file");
                        if(dict != null) {
                            string? path = DictUtils.GetString(dict, "path");
                            _InitialFile = GalsatecFileForServerPath(path, InitialShare, dict);
                        }
                    }
                }
                return _InitialFile;
            }
        }
        public GalsatecShare? Share {
            get {
                if(Data != null) {
                    Dictionary<string, object?>? dict = DictUtils.GetDictionary(Data, "share");
                    if(dict != null) {
                        return FileSystemManager.ShareForId(DictUtils.GetString(dict, "id"));
                    }
                }
                return null;
            }
        }
        public GalsatecFile? File {
            get {
                // Cached the same way as InitialFile. Parse reads File only after Share turned out
                // non-null and valid, and in that case the result is already stored here.
                if(_File == null && Data != null) {
                    Dictionary<string, object?>? dict = DictUtils.GetDictionary(Data, "file");
                    if(dict != null) {
                        string? path = DictUtils.GetString(dict, "path");
                        _File = GalsatecFileForServerPath(path, Share, dict);
                    }
                }
                return _File;
            }
        }
        public string? RequestedBy => Data == null ? null : DictUtils.GetString(Data, "requested_by");
        public Dictionary<string, object?>? Extra => Data == null ? null : DictUtils.GetDictionary(Data, "extra");
        
        public string? UpdatedFields {
            get {
                if(_UpdatedFields == null) {
                    if(Extra != null) {
                        // Caches what DictUtils.GetJSONString returns for the updated entry of
                        // extra. A null result is looked up again on the next read.
                        _UpdatedFields = DictUtils.GetJSONString(Extra, "updated");
                    }
                }
                return _UpdatedFields;
            }
        }
        
        /// <summary>
        /// Exactly these six types count as file operations. Any other type, such as Comment, Ping
        /// or Notification, does not.
        /// </summary>
        public bool IsFileOperation => EventType switch {
            SSEItemType.Upload        => true,
            SSEItemType.Move          => true,
            SSEItemType.Copy          => true,
            SSEItemType.Delete        => true,
            SSEItemType.CreateFolder  => true,
            SSEItemType.FieldsUpdate  => true,
            _                         => false,
        };
        
        //
        // Parsing
        //
        
        private Dictionary<string, object?>? EventDictionary { get; set; }
        private Dictionary<string, object?>? Data {
            get {
                // Built on first read once EventDictionary exists. A missing or non-object data
                // entry is replaced by an empty dictionary, so lookups through Data yield null
                // while Data itself is not null. For comment items EventDictionary is never set,
                // and Data stays null.
                if(_Data == null && EventDictionary != null) {
                    _Data = DictUtils.GetDictionary(EventDictionary, "data");
                    _Data ??= new Dictionary<string, object?>();
                }
                return _Data;
            }
        }
        private Dictionary<string, object?>? Initial => Data == null ? null : DictUtils.GetDictionary(Data, "initial");
        
        private string _EventID = string.Empty;
        private GalsatecFile? _InitialFile;
        private GalsatecFile? _File;
        
        private string? _UpdatedFields;
        
        private Dictionary<string, object?>? _Data;
        
        /// <summary>
        /// All parsing happens during construction, so an exception from Parse propagates out of
        /// the constructor.
        /// </summary>
        public SSEItem(string rawEvent) {
            Parse(rawEvent);
        }
        
        private void Parse(string rawEvent) {
            // Trimming first lets a comment block that starts with whitespace or newlines still be
            // recognised by its ':' prefix.
            rawEvent = rawEvent.Trim();
            if(rawEvent.StartsWith(":")) {
                // Comment to keep the connection alive / the client happy
                EventType = SSEItemType.Comment;
                return;
            }
            EventDictionary = DictionaryForEvent(rawEvent);
            // A ping is accepted on its event name alone; its data is never examined.
            if(string.Equals(Event, "ping")) {
                EventType = SSEItemType.Ping;
                return;
            }
            // success only decides whether a warning is logged. EventType is assigned before the
            // validity check, so a file event whose share or file does not resolve still keeps its
            // file type. An unknown event or action leaves EventType at its default.
            bool success = false;
            if(string.Equals(Event, "message")) {
                // A notification is a message with no action whose data has stream_type
                // "notifications".
                if(string.IsNullOrEmpty(Action) && string.Equals(StreamType, "notifications") ) {
                    EventType = SSEItemType.Notification;
                    success = true;
                }
                else if(string.Equals(Action, "files.upload")) {
                    EventType = SSEItemType.Upload;
                    // Share is checked first because File needs a share to be built. && skips File
                    // entirely when Share is missing or invalid.
                    success = Share != null && Share.IsValid && File != null && File.IsValid;
                }
                else if(string.Equals(Action, "files.move")) {
                    EventType = SSEItemType.Move;
                    success = Share != null && Share.IsValid && File != null && File.IsValid;
                }
                else if(string.Equals(Action, "files.copy")) {
                    EventType = SSEItemType.Copy;
                    success = Share != null && Share.IsValid && File != null && File.IsValid;
                }
                else if(string.Equals(Action, "files.delete")) {
                    EventType = SSEItemType.Delete;
                    success = Share != null && Share.IsValid && File != null && File.IsValid;
                }
                else if(string.Equals(Action, "files.create-folder")) {
                    EventType = SSEItemType.CreateFolder;
                    success = Share != null && Share.IsValid && File != null && File.IsValid;
                }
                else if(string.Equals(Action, "files.fields-update")) {
                    EventType = SSEItemType.FieldsUpdate;
                    success = Share != null && Share.IsValid && File != null && File.IsValid;
                }
            }
            if(!success) {
                Logger.w($"SSEItem[PARSE] Failed to parse:\n{rawEvent}");
            }
        }
        
        /// <summary>
        /// Each line is split at its first colon only, so colons inside JSON survive: "data:
        /// {"a":"b:c"}" gives the key "data" and the value {"a":"b:c"}. Lines without a colon, with
        /// an empty key or with an empty value are skipped with a warning. Every key other than
        /// data is stored as its trimmed string.
        /// </summary>
        private Dictionary<string, object?>? DictionaryForEvent(string rawEvent) {
            Dictionary<string, object?> dictionary = new Dictionary<string, object?>();
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF line
            // endings alike.
            foreach(string line in rawEvent.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                string trimmed = line.Trim();
                if(trimmed.Length == 0) { continue; }   // Shouldn't happen
                string[] parts = trimmed.Split(new char[1] { ':' }, 2);
                if(parts.Length != 2) {
                    Logger.w($"SSEItem[PARSE] Skipping line - no key/value:\n{trimmed}");
                    continue;
                }
                string key = parts[0].Trim();
                if(key.Length == 0) {
                    Logger.w($"SSEItem[PARSE] Skipping line - empty key:\n{trimmed}");
                    continue;
                }
                string value = parts[1].Trim();
                if(value.Length == 0) {
                    Logger.w($"SSEItem[PARSE] Skipping line - empty value:\n{trimmed}");
                    continue;
                }
                if(string.Equals(key, "data")) {
                    // A data value of [] is dropped without a warning and leaves no data entry, so
                    // Data later falls back to an empty dictionary.
                    if(!string.Equals(value, "[]")) {
                        Dictionary<string, object?>? item = JSONUtils.DictionaryForJSON(value);
                        if(item == null) {
                            Logger.w($"SSEItem[PARSE] Skipping line - invalid value:\n{trimmed}");
                            continue;
                        }
                        // Add throws ArgumentException when the same key appears twice in one
                        // block. Neither this method nor Parse catches it, so it ends the SSEItem
                        // constructor.
                        dictionary.Add(key, item);
                    }
                }
                else {
                    dictionary.Add(key, value);
                }
            }
            return dictionary;
        }
        
        /// <summary>
        /// Returns null with a warning when the path or the share is missing, or when building
        /// GalsatecFile throws. The caching properties above treat null as unresolved and try again
        /// on their next read.
        /// </summary>
        private GalsatecFile? GalsatecFileForServerPath(string? serverPath, GalsatecShare? share, Dictionary<string, object?> fileDictionary) {
            try {
                _ = serverPath ?? throw new ArgumentNullException(nameof(serverPath));
                _ = share ?? throw new ArgumentNullException(nameof(share));
                _ = fileDictionary ?? throw new ArgumentNullException(nameof(fileDictionary));
                // Only the parent directory of the server path is passed on. Presumably GalsatecFile
                // takes the name from fileDictionary.
                string directory = Path.GetDirectoryName(serverPath) ?? string.Empty;
                // If GetDirectoryName returns null, the empty string is passed as the directory
                // instead.
                return new GalsatecFile(share, directory, null, fileDictionary);
            }
            catch(Exception e) {
                Logger.w($"SSEItem[PARSE] Failed to parse file. Reason: {e.Message}");
                return null;
            }
        }

    }
}
