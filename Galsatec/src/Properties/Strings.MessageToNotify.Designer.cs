namespace Galsatec.Properties {
    public partial class Strings {
        
        public static string MESSAGE_FUSE_INSTALL_CONTINUE {
            get {
                return ResourceManager.GetString("MESSAGE_FUSE_INSTALL_CONTINUE", resourceCulture);
            }
        }
        
        public static string MESSAGE_FUSE_INSTALL_CONTINUE_TO_SITE {
            get {
                return ResourceManager.GetString("MESSAGE_FUSE_INSTALL_CONTINUE_TO_SITE", resourceCulture);
            }
        }
        
        public static string MESSAGE_FUSE_INSTALL_REQUIRED {
            get {
                return ResourceManager.GetString("MESSAGE_FUSE_INSTALL_REQUIRED", resourceCulture);
            }
        }
        
        public static string MESSAGE_FUSE_UPGRADE_REQUIRED {
            get {
                return ResourceManager.GetString("MESSAGE_FUSE_UPGRADE_REQUIRED", resourceCulture);
            }
        }
        
        public static string MESSAGE_HELP_MENU {
            get {
                return ResourceManager.GetString("MESSAGE_HELP_MENU", resourceCulture);
            }
        }
        
        public static string MESSAGE_IMPORT {
            get {
                return ResourceManager.GetString("MESSAGE_IMPORT", resourceCulture);
            }
        }
        
        public static string MESSAGE_IMPORT_FAILED {
            get {
                return ResourceManager.GetString("MESSAGE_IMPORT_FAILED", resourceCulture);
            }
        }
        
        public static string MESSAGE_IMPORT_SUMMARY {
            get {
                return ResourceManager.GetString("MESSAGE_IMPORT_SUMMARY", resourceCulture);
            }
        }
        
        public static string MESSAGE_INVALID_DEVICE_SIGNATURE {
            get {
                return ResourceManager.GetString("MESSAGE_INVALID_DEVICE_SIGNATURE", resourceCulture);
            }
        }
        
        public static string MESSAGE_INVALID_FILENAME {
            get {
                return ResourceManager.GetString("MESSAGE_INVALID_FILENAME", resourceCulture);
            }
        }
        
        public static string MESSAGE_ITEM_EXISTS {
            get {
                return ResourceManager.GetString("MESSAGE_ITEM_EXISTS", resourceCulture);
            }
        }
        
        public static string MESSAGE_LINK_ACCOUNT {
            get {
                return ResourceManager.GetString("MESSAGE_LINK_ACCOUNT", resourceCulture);
            }
        }
        
        public static string MESSAGE_LINK_ACCOUNT_WEB_APP {
            get {
                return ResourceManager.GetString("MESSAGE_LINK_ACCOUNT_WEB_APP", resourceCulture);
            }
        }
        
        public static string MESSAGE_MISSING_REQUEST_SIGNATURE {
            get {
                return ResourceManager.GetString("MESSAGE_MISSING_REQUEST_SIGNATURE", resourceCulture);
            }
        }
        
        public static string MESSAGE_MULTIPLE_SIGN_IN_DOMAINS {
            get {
                return ResourceManager.GetString("MESSAGE_MULTIPLE_SIGN_IN_DOMAINS", resourceCulture);
            }
        }
        
        public static string MESSAGE_MUST_CHANGE_PASSWORD {
            get {
                return ResourceManager.GetString("MESSAGE_MUST_CHANGE_PASSWORD", resourceCulture);
            }
        }
        
        public static string MESSAGE_NETWORK_LOCATION {
            get {
                return ResourceManager.GetString("MESSAGE_NETWORK_LOCATION", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_BOOKMARKS {
            get {
                return ResourceManager.GetString("MESSAGE_NO_BOOKMARKS", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_CONNECTED_DEVICES {
            get {
                return ResourceManager.GetString("MESSAGE_NO_CONNECTED_DEVICES", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_GROUPS_CREATED {
            get {
                return ResourceManager.GetString("MESSAGE_NO_GROUPS_CREATED", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_GROUPS_JOINED {
            get {
                return ResourceManager.GetString("MESSAGE_NO_GROUPS_JOINED", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_RECENT_FILES {
            get {
                return ResourceManager.GetString("MESSAGE_NO_RECENT_FILES", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_RESET_CHANNELS {
            get {
                return ResourceManager.GetString("MESSAGE_NO_RESET_CHANNELS", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_SHARED_BY_ME {
            get {
                return ResourceManager.GetString("MESSAGE_NO_SHARED_BY_ME", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_SHARED_ITEMS_WITH_GROUP {
            get {
                return ResourceManager.GetString("MESSAGE_NO_SHARED_ITEMS_WITH_GROUP", resourceCulture);
            }
        }
        
        public static string MESSAGE_NO_TRUSTED_DEVICES {
            get {
                return ResourceManager.GetString("MESSAGE_NO_TRUSTED_DEVICES", resourceCulture);
            }
        }
        
        public static string MESSAGE_NOTHING_TO_SEE_HERE_YET {
            get {
                return ResourceManager.GetString("MESSAGE_NOTHING_TO_SEE_HERE_YET", resourceCulture);
            }
        }
        
        public static string MESSAGE_NOTIFICATIONS_URGE_USER {
            get {
                return ResourceManager.GetString("MESSAGE_NOTIFICATIONS_URGE_USER", resourceCulture);
            }
        }
        
        public static string MESSAGE_OA_CONFIGURE_MANUALLY {
            get {
                return ResourceManager.GetString("MESSAGE_OA_CONFIGURE_MANUALLY", resourceCulture);
            }
        }
        
        public static string MESSAGE_OA_SETUP_FAILED {
            get {
                return ResourceManager.GetString("MESSAGE_OA_SETUP_FAILED", resourceCulture);
            }
        }
        
        public static string MESSAGE_OFFICE_ASSIST {
            get {
                return ResourceManager.GetString("MESSAGE_OFFICE_ASSIST", resourceCulture);
            }
        }
        
        public static string MESSAGE_OFFLINE_FILES_INTRO {
            get {
                return ResourceManager.GetString("MESSAGE_OFFLINE_FILES_INTRO", resourceCulture);
            }
        }
        
        public static string MESSAGE_OFFLINE_FILES_WIFI {
            get {
                return ResourceManager.GetString("MESSAGE_OFFLINE_FILES_WIFI", resourceCulture);
            }
        }
        
        public static string MESSAGE_OVERWRITE_OR_CANCEL_ITEM {
            get {
                return ResourceManager.GetString("MESSAGE_OVERWRITE_OR_CANCEL_ITEM", resourceCulture);
            }
        }
        
        public static string MESSAGE_PASSCODE {
            get {
                return ResourceManager.GetString("MESSAGE_PASSCODE", resourceCulture);
            }
        }
        
        public static string MESSAGE_PASSWORD_CHANGED {
            get {
                return ResourceManager.GetString("MESSAGE_PASSWORD_CHANGED", resourceCulture);
            }
        }
        
        public static string MESSAGE_PASSWORD_EXPIRES_TIME {
            get {
                return ResourceManager.GetString("MESSAGE_PASSWORD_EXPIRES_TIME", resourceCulture);
            }
        }
        
        public static string MESSAGE_PLEASE_ENTER_YOUR_USERNAME_AND_TRY_WEBAUTHN_AGAIN {
            get {
                return ResourceManager.GetString("MESSAGE_PLEASE_ENTER_YOUR_USERNAME_AND_TRY_WEBAUTHN_AGAIN", resourceCulture);
            }
        }
        
        public static string MESSAGE_PLEASE_RUN_APP {
            get {
                return ResourceManager.GetString("MESSAGE_PLEASE_RUN_APP", resourceCulture);
            }
        }
        
        public static string MESSAGE_PUBLIC_PASSWORD {
            get {
                return ResourceManager.GetString("MESSAGE_PUBLIC_PASSWORD", resourceCulture);
            }
        }
        
        public static string MESSAGE_RE_VERIFY_ACCOUNT {
            get {
                return ResourceManager.GetString("MESSAGE_RE_VERIFY_ACCOUNT", resourceCulture);
            }
        }
        
        public static string MESSAGE_RE_VERIFY_ACCOUNT_IN_APP {
            get {
                return ResourceManager.GetString("MESSAGE_RE_VERIFY_ACCOUNT_IN_APP", resourceCulture);
            }
        }
        
        public static string MESSAGE_REGISTER_WEBAUTHN {
            get {
                return ResourceManager.GetString("MESSAGE_REGISTER_WEBAUTHN", resourceCulture);
            }
        }
        
        public static string MESSAGE_REMOVE_CONNECTED_DEVICE {
            get {
                return ResourceManager.GetString("MESSAGE_REMOVE_CONNECTED_DEVICE", resourceCulture);
            }
        }
        
        public static string MESSAGE_RESET_CACHE {
            get {
                return ResourceManager.GetString("MESSAGE_RESET_CACHE", resourceCulture);
            }
        }
        
        public static string MESSAGE_RESET_KEYCHAIN {
            get {
                return ResourceManager.GetString("MESSAGE_RESET_KEYCHAIN", resourceCulture);
            }
        }
        
        public static string MESSAGE_RESET_PASSWORD_1 {
            get {
                return ResourceManager.GetString("MESSAGE_RESET_PASSWORD_1", resourceCulture);
            }
        }
        
        public static string MESSAGE_RESET_PASSWORD_2 {
            get {
                return ResourceManager.GetString("MESSAGE_RESET_PASSWORD_2", resourceCulture);
            }
        }
        
        public static string MESSAGE_RESET_PASSWORD_3 {
            get {
                return ResourceManager.GetString("MESSAGE_RESET_PASSWORD_3", resourceCulture);
            }
        }
        
        public static string MESSAGE_RESTART_REQUIRED {
            get {
                return ResourceManager.GetString("MESSAGE_RESTART_REQUIRED", resourceCulture);
            }
        }
        
        public static string MESSAGE_SAVE_AND_DISCARD {
            get {
                return ResourceManager.GetString("MESSAGE_SAVE_AND_DISCARD", resourceCulture);
            }
        }
        
        public static string MESSAGE_SAVE_ITEM_EXISTS {
            get {
                return ResourceManager.GetString("MESSAGE_SAVE_ITEM_EXISTS", resourceCulture);
            }
        }
        
        public static string MESSAGE_SEARCH_PLACEHOLDER_FIELDS {
            get {
                return ResourceManager.GetString("MESSAGE_SEARCH_PLACEHOLDER_FIELDS", resourceCulture);
            }
        }
        
        public static string MESSAGE_SECURITY_THREAT_WAS_DETECTED {
            get {
                return ResourceManager.GetString("MESSAGE_SECURITY_THREAT_WAS_DETECTED", resourceCulture);
            }
        }
        
        public static string MESSAGE_SESSION_EXPIRED {
            get {
                return ResourceManager.GetString("MESSAGE_SESSION_EXPIRED", resourceCulture);
            }
        }
        
        public static string MESSAGE_SESSION_EXPIRED_SSO {
            get {
                return ResourceManager.GetString("MESSAGE_SESSION_EXPIRED_SSO", resourceCulture);
            }
        }
        
        public static string MESSAGE_SESSION_SIGNIN_SUCCESS {
            get {
                return ResourceManager.GetString("MESSAGE_SESSION_SIGNIN_SUCCESS", resourceCulture);
            }
        }
        
        public static string MESSAGE_SHARE_EXTERNAL {
            get {
                return ResourceManager.GetString("MESSAGE_SHARE_EXTERNAL", resourceCulture);
            }
        }
        
        public static string MESSAGE_SHARED_ITEM_REMOVED {
            get {
                return ResourceManager.GetString("MESSAGE_SHARED_ITEM_REMOVED", resourceCulture);
            }
        }
        
        public static string MESSAGE_SIGN_IN_WITH_SECURITY_KEY {
            get {
                return ResourceManager.GetString("MESSAGE_SIGN_IN_WITH_SECURITY_KEY", resourceCulture);
            }
        }
        
        public static string MESSAGE_SSO_ENTER_PASSWORD {
            get {
                return ResourceManager.GetString("MESSAGE_SSO_ENTER_PASSWORD", resourceCulture);
            }
        }
        
        public static string MESSAGE_SSO_LOGGED_OUT {
            get {
                return ResourceManager.GetString("MESSAGE_SSO_LOGGED_OUT", resourceCulture);
            }
        }
        
        public static string MESSAGE_STOP_SHARING {
            get {
                return ResourceManager.GetString("MESSAGE_STOP_SHARING", resourceCulture);
            }
        }
        
        public static string MESSAGE_STREAM_OR_DOWNLOAD {
            get {
                return ResourceManager.GetString("MESSAGE_STREAM_OR_DOWNLOAD", resourceCulture);
            }
        }
        
        public static string MESSAGE_SYNCHRONISING {
            get {
                return ResourceManager.GetString("MESSAGE_SYNCHRONISING", resourceCulture);
            }
        }
        
        public static string MESSAGE_TAKING_LONGER_THAN_EXPECTED {
            get {
                return ResourceManager.GetString("MESSAGE_TAKING_LONGER_THAN_EXPECTED", resourceCulture);
            }
        }
        
        public static string MESSAGE_THIS_IS_A_HAND_IN_FOLDER {
            get {
                return ResourceManager.GetString("MESSAGE_THIS_IS_A_HAND_IN_FOLDER", resourceCulture);
            }
        }
        
        public static string MESSAGE_THIS_IS_A_SUBMISSION_FOLDER {
            get {
                return ResourceManager.GetString("MESSAGE_THIS_IS_A_SUBMISSION_FOLDER", resourceCulture);
            }
        }
        
        public static string MESSAGE_TRUSTED_DEVICE_REMOVED {
            get {
                return ResourceManager.GetString("MESSAGE_TRUSTED_DEVICE_REMOVED", resourceCulture);
            }
        }
        
        public static string MESSAGE_TWO_FACTOR_BACKUP_CODE {
            get {
                return ResourceManager.GetString("MESSAGE_TWO_FACTOR_BACKUP_CODE", resourceCulture);
            }
        }
        
        public static string MESSAGE_TWO_FACTOR_BACKUP_RESET {
            get {
                return ResourceManager.GetString("MESSAGE_TWO_FACTOR_BACKUP_RESET", resourceCulture);
            }
        }
        
        public static string MESSAGE_TWO_FACTOR_DUO {
            get {
                return ResourceManager.GetString("MESSAGE_TWO_FACTOR_DUO", resourceCulture);
            }
        }
        
        public static string MESSAGE_TWO_FACTOR_EXTERNAL_PROVIDER {
            get {
                return ResourceManager.GetString("MESSAGE_TWO_FACTOR_EXTERNAL_PROVIDER", resourceCulture);
            }
        }
        
        public static string MESSAGE_TWO_FACTOR_MANUAL_ENTRY {
            get {
                return ResourceManager.GetString("MESSAGE_TWO_FACTOR_MANUAL_ENTRY", resourceCulture);
            }
        }
        
        public static string MESSAGE_UNLINK_SERVICE {
            get {
                return ResourceManager.GetString("MESSAGE_UNLINK_SERVICE", resourceCulture);
            }
        }
        
        public static string MESSAGE_UNSAVED_CHANGES {
            get {
                return ResourceManager.GetString("MESSAGE_UNSAVED_CHANGES", resourceCulture);
            }
        }
        
        public static string MESSAGE_UNSAVED_FILE {
            get {
                return ResourceManager.GetString("MESSAGE_UNSAVED_FILE", resourceCulture);
            }
        }
        
        public static string MESSAGE_UPDATE_DESCRIPTION {
            get {
                return ResourceManager.GetString("MESSAGE_UPDATE_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string MESSAGE_UPDATE_IN_PROGRESS {
            get {
                return ResourceManager.GetString("MESSAGE_UPDATE_IN_PROGRESS", resourceCulture);
            }
        }
        
        public static string MESSAGE_UPDATE_TITLE {
            get {
                return ResourceManager.GetString("MESSAGE_UPDATE_TITLE", resourceCulture);
            }
        }
        
        public static string MESSAGE_UPDATE_UP_TO_DATE {
            get {
                return ResourceManager.GetString("MESSAGE_UPDATE_UP_TO_DATE", resourceCulture);
            }
        }
        
        public static string MESSAGE_UPLOAD_ITEM_EXISTS {
            get {
                return ResourceManager.GetString("MESSAGE_UPLOAD_ITEM_EXISTS", resourceCulture);
            }
        }
        
        public static string MESSAGE_USE_OPEN_IN {
            get {
                return ResourceManager.GetString("MESSAGE_USE_OPEN_IN", resourceCulture);
            }
        }
        
        public static string MESSAGE_WEB_OFFICE_ASSIST {
            get {
                return ResourceManager.GetString("MESSAGE_WEB_OFFICE_ASSIST", resourceCulture);
            }
        }
        
        public static string MESSAGE_WEB_SHORTCUT {
            get {
                return ResourceManager.GetString("MESSAGE_WEB_SHORTCUT", resourceCulture);
            }
        }
        
        public static string MESSAGE_WEBAUTHN_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("MESSAGE_WEBAUTHN_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        public static string MESSAGE_WEBAUTHN_REGISTRATION_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("MESSAGE_WEBAUTHN_REGISTRATION_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        public static string MESSAGE_WELCOME_TEXT {
            get {
                return ResourceManager.GetString("MESSAGE_WELCOME_TEXT", resourceCulture);
            }
        }
        
        public static string MFA_AUTHENTICATOR_APP {
            get {
                return ResourceManager.GetString("MFA_AUTHENTICATOR_APP", resourceCulture);
            }
        }
        
        public static string MFA_AUTHENTICATOR_DESCRIPTION {
            get {
                return ResourceManager.GetString("MFA_AUTHENTICATOR_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string MFA_INVALID_BACKUP_CODE {
            get {
                return ResourceManager.GetString("MFA_INVALID_BACKUP_CODE", resourceCulture);
            }
        }
        
        public static string MFA_INVALID_CODE {
            get {
                return ResourceManager.GetString("MFA_INVALID_CODE", resourceCulture);
            }
        }
        
        public static string MFA_PASSKEY_DESCRIPTION {
            get {
                return ResourceManager.GetString("MFA_PASSKEY_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string MFA_PASSKEY_REGISTRATION_FAILED {
            get {
                return ResourceManager.GetString("MFA_PASSKEY_REGISTRATION_FAILED", resourceCulture);
            }
        }
        
        public static string MFA_RECOMMENDED {
            get {
                return ResourceManager.GetString("MFA_RECOMMENDED", resourceCulture);
            }
        }
        
        public static string MFA_SETUP_HEADING {
            get {
                return ResourceManager.GetString("MFA_SETUP_HEADING", resourceCulture);
            }
        }
        
        public static string MFA_SETUP_MESSAGE {
            get {
                return ResourceManager.GetString("MFA_SETUP_MESSAGE", resourceCulture);
            }
        }
        
        public static string MFA_WAITING_FOR_PASSKEY {
            get {
                return ResourceManager.GetString("MFA_WAITING_FOR_PASSKEY", resourceCulture);
            }
        }
        
        public static string MICROPHONE {
            get {
                return ResourceManager.GetString("MICROPHONE", resourceCulture);
            }
        }
        
        public static string MODIFIED {
            get {
                return ResourceManager.GetString("MODIFIED", resourceCulture);
            }
        }
        
        public static string MODIFIED_DATE {
            get {
                return ResourceManager.GetString("MODIFIED_DATE", resourceCulture);
            }
        }
        
        public static string MORE_ACTIONS {
            get {
                return ResourceManager.GetString("MORE_ACTIONS", resourceCulture);
            }
        }
        
        public static string MORE_INFORMATION {
            get {
                return ResourceManager.GetString("MORE_INFORMATION", resourceCulture);
            }
        }
        
        public static string MOVE {
            get {
                return ResourceManager.GetString("MOVE", resourceCulture);
            }
        }
        
        public static string MOVE_DOWN {
            get {
                return ResourceManager.GetString("MOVE_DOWN", resourceCulture);
            }
        }
        
        public static string MOVE_HERE {
            get {
                return ResourceManager.GetString("MOVE_HERE", resourceCulture);
            }
        }
        
        public static string MOVE_TO {
            get {
                return ResourceManager.GetString("MOVE_TO", resourceCulture);
            }
        }
        
        public static string MOVE_UP {
            get {
                return ResourceManager.GetString("MOVE_UP", resourceCulture);
            }
        }
        
        public static string MOVING {
            get {
                return ResourceManager.GetString("MOVING", resourceCulture);
            }
        }
        
        public static string MULTI_VALUE {
            get {
                return ResourceManager.GetString("MULTI_VALUE", resourceCulture);
            }
        }
        
        public static string MY_APPS {
            get {
                return ResourceManager.GetString("MY_APPS", resourceCulture);
            }
        }
        
        public static string MY_BOOKMARKS {
            get {
                return ResourceManager.GetString("MY_BOOKMARKS", resourceCulture);
            }
        }
        
        public static string MY_DEVICE {
            get {
                return ResourceManager.GetString("MY_DEVICE", resourceCulture);
            }
        }
        
        public static string MY_DEVICES {
            get {
                return ResourceManager.GetString("MY_DEVICES", resourceCulture);
            }
        }
        
        public static string MY_FILES {
            get {
                return ResourceManager.GetString("MY_FILES", resourceCulture);
            }
        }
        
        public static string MY_GROUPS {
            get {
                return ResourceManager.GetString("MY_GROUPS", resourceCulture);
            }
        }
        
        public static string MY_MEMBERSHIPS {
            get {
                return ResourceManager.GetString("MY_MEMBERSHIPS", resourceCulture);
            }
        }
        
        public static string MY_PASSWORD {
            get {
                return ResourceManager.GetString("MY_PASSWORD", resourceCulture);
            }
        }
        
        public static string MY_RECENT_FILES {
            get {
                return ResourceManager.GetString("MY_RECENT_FILES", resourceCulture);
            }
        }
        
        public static string MY_SEARCHES {
            get {
                return ResourceManager.GetString("MY_SEARCHES", resourceCulture);
            }
        }
        
        public static string MY_TRUSTED_DEVICES {
            get {
                return ResourceManager.GetString("MY_TRUSTED_DEVICES", resourceCulture);
            }
        }
        
        public static string N_MEMBERS {
            get {
                return ResourceManager.GetString("N_MEMBERS", resourceCulture);
            }
        }
        
        public static string N_RESULTS {
            get {
                return ResourceManager.GetString("N_RESULTS", resourceCulture);
            }
        }
        
        public static string NAME {
            get {
                return ResourceManager.GetString("NAME", resourceCulture);
            }
        }
        
        public static string NAME_AND_N_OTHERS {
            get {
                return ResourceManager.GetString("NAME_AND_N_OTHERS", resourceCulture);
            }
        }
        
        public static string NAME_HAS_SHARED {
            get {
                return ResourceManager.GetString("NAME_HAS_SHARED", resourceCulture);
            }
        }
        
        public static string NAME_IS_ALREADY_IN_USE {
            get {
                return ResourceManager.GetString("NAME_IS_ALREADY_IN_USE", resourceCulture);
            }
        }
        
        public static string NAME_IS_REQUIRED {
            get {
                return ResourceManager.GetString("NAME_IS_REQUIRED", resourceCulture);
            }
        }
        
        public static string NAME_ONLY {
            get {
                return ResourceManager.GetString("NAME_ONLY", resourceCulture);
            }
        }
        
        public static string NAME_PAGE_TOTAL {
            get {
                return ResourceManager.GetString("NAME_PAGE_TOTAL", resourceCulture);
            }
        }
        
        public static string NEVER {
            get {
                return ResourceManager.GetString("NEVER", resourceCulture);
            }
        }
        
        public static string NEW_ITEM {
            get {
                return ResourceManager.GetString("NEW_ITEM", resourceCulture);
            }
        }
        
        public static string NEW_PASSWORD {
            get {
                return ResourceManager.GetString("NEW_PASSWORD", resourceCulture);
            }
        }
        
        public static string NEWER {
            get {
                return ResourceManager.GetString("NEWER", resourceCulture);
            }
        }
        
        public static string NEXT {
            get {
                return ResourceManager.GetString("NEXT", resourceCulture);
            }
        }
        
        public static string NEXT_FILE {
            get {
                return ResourceManager.GetString("NEXT_FILE", resourceCulture);
            }
        }
        
        public static string NEXT_RESULT {
            get {
                return ResourceManager.GetString("NEXT_RESULT", resourceCulture);
            }
        }
        
        public static string NO {
            get {
                return ResourceManager.GetString("NO", resourceCulture);
            }
        }
        
        public static string NO_ACCESS_TO_AUTHENTICATOR {
            get {
                return ResourceManager.GetString("NO_ACCESS_TO_AUTHENTICATOR", resourceCulture);
            }
        }
        
        public static string NO_ACTIVITY {
            get {
                return ResourceManager.GetString("NO_ACTIVITY", resourceCulture);
            }
        }
        
        public static string NO_APPS {
            get {
                return ResourceManager.GetString("NO_APPS", resourceCulture);
            }
        }
        
        public static string NO_BOOKMARKS {
            get {
                return ResourceManager.GetString("NO_BOOKMARKS", resourceCulture);
            }
        }
        
        public static string NO_BOOKMARKS_DESCRIPTION {
            get {
                return ResourceManager.GetString("NO_BOOKMARKS_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string NO_CANCEL {
            get {
                return ResourceManager.GetString("NO_CANCEL", resourceCulture);
            }
        }
        
        public static string NO_CONDITIONS {
            get {
                return ResourceManager.GetString("NO_CONDITIONS", resourceCulture);
            }
        }
        
        public static string NO_CONTINUE {
            get {
                return ResourceManager.GetString("NO_CONTINUE", resourceCulture);
            }
        }
        
        public static string NO_DEADLINE {
            get {
                return ResourceManager.GetString("NO_DEADLINE", resourceCulture);
            }
        }
        
        public static string NO_DELEGATES {
            get {
                return ResourceManager.GetString("NO_DELEGATES", resourceCulture);
            }
        }
        
        public static string NO_DEVICES {
            get {
                return ResourceManager.GetString("NO_DEVICES", resourceCulture);
            }
        }
        
        public static string NO_FILES {
            get {
                return ResourceManager.GetString("NO_FILES", resourceCulture);
            }
        }
        
        public static string NO_FILES_SELECTED {
            get {
                return ResourceManager.GetString("NO_FILES_SELECTED", resourceCulture);
            }
        }
        
        public static string NO_GROUPS {
            get {
                return ResourceManager.GetString("NO_GROUPS", resourceCulture);
            }
        }
        
        public static string NO_LIMIT {
            get {
                return ResourceManager.GetString("NO_LIMIT", resourceCulture);
            }
        }
        
        public static string NO_LOCAL_FILES {
            get {
                return ResourceManager.GetString("NO_LOCAL_FILES", resourceCulture);
            }
        }
        
        public static string NO_MEMBERS {
            get {
                return ResourceManager.GetString("NO_MEMBERS", resourceCulture);
            }
        }
        
        public static string NO_NOTIFICATIONS {
            get {
                return ResourceManager.GetString("NO_NOTIFICATIONS", resourceCulture);
            }
        }
        
        public static string NO_ONE_HAS_SHARED_WITH_YOU {
            get {
                return ResourceManager.GetString("NO_ONE_HAS_SHARED_WITH_YOU", resourceCulture);
            }
        }
        
        public static string NO_PERSONAL_EMAIL {
            get {
                return ResourceManager.GetString("NO_PERSONAL_EMAIL", resourceCulture);
            }
        }
        
        public static string NO_PERSONAL_PHONE {
            get {
                return ResourceManager.GetString("NO_PERSONAL_PHONE", resourceCulture);
            }
        }
        
        public static string NO_PREVIEW_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_PREVIEW_AVAILABLE", resourceCulture);
            }
        }
        
        public static string NO_RESULTS {
            get {
                return ResourceManager.GetString("NO_RESULTS", resourceCulture);
            }
        }
        
        public static string NO_RESULTS_FOUND {
            get {
                return ResourceManager.GetString("NO_RESULTS_FOUND", resourceCulture);
            }
        }
        
        public static string NO_SEARCH_HITS_TO_REDACT {
            get {
                return ResourceManager.GetString("NO_SEARCH_HITS_TO_REDACT", resourceCulture);
            }
        }
        
        public static string NO_SEARCHES {
            get {
                return ResourceManager.GetString("NO_SEARCHES", resourceCulture);
            }
        }
        
        public static string NO_SECURITY_KEYS_REGISTERED {
            get {
                return ResourceManager.GetString("NO_SECURITY_KEYS_REGISTERED", resourceCulture);
            }
        }
        
        public static string NO_SERVICES {
            get {
                return ResourceManager.GetString("NO_SERVICES", resourceCulture);
            }
        }
        
        public static string NO_SHARED_ITEMS {
            get {
                return ResourceManager.GetString("NO_SHARED_ITEMS", resourceCulture);
            }
        }
        
        public static string NO_SHARES_AVAILABLE {
            get {
                return ResourceManager.GetString("NO_SHARES_AVAILABLE", resourceCulture);
            }
        }
        
        public static string NO_THANKS {
            get {
                return ResourceManager.GetString("NO_THANKS", resourceCulture);
            }
        }
        
        public static string NO_TIMEOUT {
            get {
                return ResourceManager.GetString("NO_TIMEOUT", resourceCulture);
            }
        }
        
        public static string NO_UPLOADS {
            get {
                return ResourceManager.GetString("NO_UPLOADS", resourceCulture);
            }
        }
        
        public static string NO_VALUES {
            get {
                return ResourceManager.GetString("NO_VALUES", resourceCulture);
            }
        }
        
        public static string NOBODY {
            get {
                return ResourceManager.GetString("NOBODY", resourceCulture);
            }
        }
        
        public static string NOBODY_CAN_HANDIN_OR_MANAGE {
            get {
                return ResourceManager.GetString("NOBODY_CAN_HANDIN_OR_MANAGE", resourceCulture);
            }
        }
        
        public static string NONE {
            get {
                return ResourceManager.GetString("NONE", resourceCulture);
            }
        }
        
        public static string NOT_FOUND {
            get {
                return ResourceManager.GetString("NOT_FOUND", resourceCulture);
            }
        }
        
        public static string NOT_NOW {
            get {
                return ResourceManager.GetString("NOT_NOW", resourceCulture);
            }
        }
        
        public static string NOT_SIGNED {
            get {
                return ResourceManager.GetString("NOT_SIGNED", resourceCulture);
            }
        }
        
        public static string NOT_SYNCED {
            get {
                return ResourceManager.GetString("NOT_SYNCED", resourceCulture);
            }
        }
        
        public static string NOT_VIEWED {
            get {
                return ResourceManager.GetString("NOT_VIEWED", resourceCulture);
            }
        }
        
        public static string NOTIFICATION_DOWNLOADING_FILE {
            get {
                return ResourceManager.GetString("NOTIFICATION_DOWNLOADING_FILE", resourceCulture);
            }
        }

        public static string NOTIFICATIONS {
            get {
                return ResourceManager.GetString("NOTIFICATIONS", resourceCulture);
            }
        }
        
        public static string NOTIFY_DELEGATES {
            get {
                return ResourceManager.GetString("NOTIFY_DELEGATES", resourceCulture);
            }
        }
        
        public static string NOTIFY_EXTERNAL_USERS {
            get {
                return ResourceManager.GetString("NOTIFY_EXTERNAL_USERS", resourceCulture);
            }
        }
        
        public static string NOTIFY_EXTERNAL_USERS_WHEN_FILES_CHANGE {
            get {
                return ResourceManager.GetString("NOTIFY_EXTERNAL_USERS_WHEN_FILES_CHANGE", resourceCulture);
            }
        }
        
        public static string NOTIFY_ME {
            get {
                return ResourceManager.GetString("NOTIFY_ME", resourceCulture);
            }
        }
    }
}
