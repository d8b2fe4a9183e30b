namespace Galsatec.Properties {
    public partial class Strings {
        
        public static string CUSTOM_ADDRESS {
            get {
                return ResourceManager.GetString("CUSTOM_ADDRESS", resourceCulture);
            }
        }
        public static string CUSTOM_FIELDS {
            get {
                return ResourceManager.GetString("CUSTOM_FIELDS", resourceCulture);
            }
        }
        public static string CUSTOM_URL {
            get {
                return ResourceManager.GetString("CUSTOM_URL", resourceCulture);
            }
        }
        public static string DARK {
            get {
                return ResourceManager.GetString("DARK", resourceCulture);
            }
        }
        public static string DATE {
            get {
                return ResourceManager.GetString("DATE", resourceCulture);
            }
        }
        public static string DATE_PLACEHOLDER {
            get {
                return ResourceManager.GetString("DATE_PLACEHOLDER", resourceCulture);
            }
        }
        public static string DEADLINE {
            get {
                return ResourceManager.GetString("DEADLINE", resourceCulture);
            }
        }
        public static string DEADLINES {
            get {
                return ResourceManager.GetString("DEADLINES", resourceCulture);
            }
        }
        public static string DEFAULT_LOCATION {
            get {
                return ResourceManager.GetString("DEFAULT_LOCATION", resourceCulture);
            }
        }
        public static string DELEGATES {
            get {
                return ResourceManager.GetString("DELEGATES", resourceCulture);
            }
        }
        public static string DELETE {
            get {
                return ResourceManager.GetString("DELETE", resourceCulture);
            }
        }
        public static string DELETE_CONFIRM_MULTIPLE {
            get {
                return ResourceManager.GetString("DELETE_CONFIRM_MULTIPLE", resourceCulture);
            }
        }
        public static string DELETE_CONFIRM_SINGLE {
            get {
                return ResourceManager.GetString("DELETE_CONFIRM_SINGLE", resourceCulture);
            }
        }
        public static string DELETE_ITEM {
            get {
                return ResourceManager.GetString("DELETE_ITEM", resourceCulture);
            }
        }
        public static string DELETE_SAVED_SEARCH {
            get {
                return ResourceManager.GetString("DELETE_SAVED_SEARCH", resourceCulture);
            }
        }
        public static string DELETED {
            get {
                return ResourceManager.GetString("DELETED", resourceCulture);
            }
        }
        public static string DELETED_FILE_FROM_FOLDER {
            get {
                return ResourceManager.GetString("DELETED_FILE_FROM_FOLDER", resourceCulture);
            }
        }
        public static string DESCRIPTION {
            get {
                return ResourceManager.GetString("DESCRIPTION", resourceCulture);
            }
        }
        public static string DESELECT {
            get {
                return ResourceManager.GetString("DESELECT", resourceCulture);
            }
        }
        public static string DETAILS {
            get {
                return ResourceManager.GetString("DETAILS", resourceCulture);
            }
        }
        public static string DEVICE {
            get {
                return ResourceManager.GetString("DEVICE", resourceCulture);
            }
        }
        public static string DEVICE_APPROVAL {
            get {
                return ResourceManager.GetString("DEVICE_APPROVAL", resourceCulture);
            }
        }
        public static string DEVICE_NOT_APPROVED {
            get {
                return ResourceManager.GetString("DEVICE_NOT_APPROVED", resourceCulture);
            }
        }
        public static string DEVICE_NOT_APPROVED_WITH_ID_MARKDOWN {
            get {
                return ResourceManager.GetString("DEVICE_NOT_APPROVED_WITH_ID_MARKDOWN", resourceCulture);
            }
        }
        public static string DIAGNOSTIC_LOGGING {
            get {
                return ResourceManager.GetString("DIAGNOSTIC_LOGGING", resourceCulture);
            }
        }
        public static string DIRECT_LINK {
            get {
                return ResourceManager.GetString("DIRECT_LINK", resourceCulture);
            }
        }
        public static string DIRECTORY {
            get {
                return ResourceManager.GetString("DIRECTORY", resourceCulture);
            }
        }
        public static string DIRECTORY_EMAIL_ADDRESS {
            get {
                return ResourceManager.GetString("DIRECTORY_EMAIL_ADDRESS", resourceCulture);
            }
        }
        public static string DIRECTORY_PHONE_NUMBER {
            get {
                return ResourceManager.GetString("DIRECTORY_PHONE_NUMBER", resourceCulture);
            }
        }
        public static string DISABLE {
            get {
                return ResourceManager.GetString("DISABLE", resourceCulture);
            }
        }
        public static string DISABLE_FEATURE {
            get {
                return ResourceManager.GetString("DISABLE_FEATURE", resourceCulture);
            }
        }
        public static string DISABLE_TWO_FACTOR_CONFIRM {
            get {
                return ResourceManager.GetString("DISABLE_TWO_FACTOR_CONFIRM", resourceCulture);
            }
        }
        public static string DISABLED {
            get {
                return ResourceManager.GetString("DISABLED", resourceCulture);
            }
        }
        public static string DISCARD {
            get {
                return ResourceManager.GetString("DISCARD", resourceCulture);
            }
        }
        public static string DISCARD_NAME {
            get {
                return ResourceManager.GetString("DISCARD_NAME", resourceCulture);
            }
        }
        public static string DISCONNECT_DRIVE {
            get {
                return ResourceManager.GetString("DISCONNECT_DRIVE", resourceCulture);
            }
        }
        public static string DISCONNECTED {
            get {
                return ResourceManager.GetString("DISCONNECTED", resourceCulture);
            }
        }
        public static string DISCONNECTING_DRIVE {
            get {
                return ResourceManager.GetString("DISCONNECTING_DRIVE", resourceCulture);
            }
        }
        public static string DISPLAY_AS {
            get {
                return ResourceManager.GetString("DISPLAY_AS", resourceCulture);
            }
        }
        public static string DISTRIBUTE {
            get {
                return ResourceManager.GetString("DISTRIBUTE", resourceCulture);
            }
        }
        public static string DO_NOT_SAVE {
            get {
                return ResourceManager.GetString("DO_NOT_SAVE", resourceCulture);
            }
        }
        public static string DO_YOU_WANT_TO_USE_SSO {
            get {
                return ResourceManager.GetString("DO_YOU_WANT_TO_USE_SSO", resourceCulture);
            }
        }
        public static string DOCUMENT {
            get {
                return ResourceManager.GetString("DOCUMENT", resourceCulture);
            }
        }
        public static string DOES_NOT_CONTAIN {
            get {
                return ResourceManager.GetString("DOES_NOT_CONTAIN", resourceCulture);
            }
        }
        public static string DONE {
            get {
                return ResourceManager.GetString("DONE", resourceCulture);
            }
        }
        public static string DONT_MOVE {
            get {
                return ResourceManager.GetString("DONT_MOVE", resourceCulture);
            }
        }
        public static string DOWNLOAD {
            get {
                return ResourceManager.GetString("DOWNLOAD", resourceCulture);
            }
        }
        public static string DOWNLOAD_ALL {
            get {
                return ResourceManager.GetString("DOWNLOAD_ALL", resourceCulture);
            }
        }
        public static string DOWNLOAD_ARCHIVE {
            get {
                return ResourceManager.GetString("DOWNLOAD_ARCHIVE", resourceCulture);
            }
        }
        public static string DOWNLOAD_CANCELLED_NAME {
            get {
                return ResourceManager.GetString("DOWNLOAD_CANCELLED_NAME", resourceCulture);
            }
        }
        public static string DOWNLOAD_COMPLETE_NAME {
            get {
                return ResourceManager.GetString("DOWNLOAD_COMPLETE_NAME", resourceCulture);
            }
        }
        public static string DOWNLOAD_FAILED_NAME {
            get {
                return ResourceManager.GetString("DOWNLOAD_FAILED_NAME", resourceCulture);
            }
        }
        public static string DOWNLOAD_FILE {
            get {
                return ResourceManager.GetString("DOWNLOAD_FILE", resourceCulture);
            }
        }
        public static string DOWNLOAD_PREPARING_NAME {
            get {
                return ResourceManager.GetString("DOWNLOAD_PREPARING_NAME", resourceCulture);
            }
        }
        public static string DOWNLOADED_ITEM {
            get {
                return ResourceManager.GetString("DOWNLOADED_ITEM", resourceCulture);
            }
        }
        public static string DOWNLOADING {
            get {
                return ResourceManager.GetString("DOWNLOADING", resourceCulture);
            }
        }
        public static string DOWNLOADING_NAME_PERCENT {
            get {
                return ResourceManager.GetString("DOWNLOADING_NAME_PERCENT", resourceCulture);
            }
        }
        public static string DOWNLOADING_PROGRESS_OF_TOTAL {
            get {
                return ResourceManager.GetString("DOWNLOADING_PROGRESS_OF_TOTAL", resourceCulture);
            }
        }
        public static string DRAG_FILES_HERE_TO_UPLOAD {
            get {
                return ResourceManager.GetString("DRAG_FILES_HERE_TO_UPLOAD", resourceCulture);
            }
        }
        public static string DRAW {
            get {
                return ResourceManager.GetString("DRAW", resourceCulture);
            }
        }
        public static string DRIVE {
            get {
                return ResourceManager.GetString("DRIVE", resourceCulture);
            }
        }
        public static string DRIVE_CONNECTED_STATUS {
            get {
                return ResourceManager.GetString("DRIVE_CONNECTED_STATUS", resourceCulture);
            }
        }
        public static string DRIVE_DISCONNECTED {
            get {
                return ResourceManager.GetString("DRIVE_DISCONNECTED", resourceCulture);
            }
        }
        public static string DRIVE_FAIL_OVER_WARNING {
            get {
                return ResourceManager.GetString("DRIVE_FAIL_OVER_WARNING", resourceCulture);
            }
        }
        public static string DRIVE_LABEL {
            get {
                return ResourceManager.GetString("DRIVE_LABEL", resourceCulture);
            }
        }
        public static string DRIVE_LETTER_LABEL {
            get {
                return ResourceManager.GetString("DRIVE_LETTER_LABEL", resourceCulture);
            }
        }
        public static string DRIVE_MOUNT_FAILED {
            get {
                return ResourceManager.GetString("DRIVE_MOUNT_FAILED", resourceCulture);
            }
        }
        public static string DRIVE_MOUNT_IN_USE {
            get {
                return ResourceManager.GetString("DRIVE_MOUNT_IN_USE", resourceCulture);
            }
        }
        public static string DRIVE_NONE_AVAILABLE {
            get {
                return ResourceManager.GetString("DRIVE_NONE_AVAILABLE", resourceCulture);
            }
        }
        public static string DRIVE_ONLINE {
            get {
                return ResourceManager.GetString("DRIVE_ONLINE", resourceCulture);
            }
        }
        public static string DRIVE_ONLINE_READONLY {
            get {
                return ResourceManager.GetString("DRIVE_ONLINE_READONLY", resourceCulture);
            }
        }
        public static string DRIVE_TYPE_NETWORK {
            get {
                return ResourceManager.GetString("DRIVE_TYPE_NETWORK", resourceCulture);
            }
        }
        public static string DRIVE_TYPE_REMOVABLE {
            get {
                return ResourceManager.GetString("DRIVE_TYPE_REMOVABLE", resourceCulture);
            }
        }
        public static string DRIVE_TYPE_SELECT {
            get {
                return ResourceManager.GetString("DRIVE_TYPE_SELECT", resourceCulture);
            }
        }
        public static string DROP_FILES_TO_UPLOAD {
            get {
                return ResourceManager.GetString("DROP_FILES_TO_UPLOAD", resourceCulture);
            }
        }
        public static string DUE_ON {
            get {
                return ResourceManager.GetString("DUE_ON", resourceCulture);
            }
        }
        public static string DUPLICATE {
            get {
                return ResourceManager.GetString("DUPLICATE", resourceCulture);
            }
        }
        public static string DUPLICATE_HERE {
            get {
                return ResourceManager.GetString("DUPLICATE_HERE", resourceCulture);
            }
        }
        public static string DUPLICATE_IN {
            get {
                return ResourceManager.GetString("DUPLICATE_IN", resourceCulture);
            }
        }
        public static string DUPLICATE_IN_ANOTHER_FOLDER {
            get {
                return ResourceManager.GetString("DUPLICATE_IN_ANOTHER_FOLDER", resourceCulture);
            }
        }
        public static string DUPLICATE_IN_PROCESS {
            get {
                return ResourceManager.GetString("DUPLICATE_IN_PROCESS", resourceCulture);
            }
        }
        public static string DUPLICATE_ITEM {
            get {
                return ResourceManager.GetString("DUPLICATE_ITEM", resourceCulture);
            }
        }
        public static string DUPLICATE_ITEM_INVALID {
            get {
                return ResourceManager.GetString("DUPLICATE_ITEM_INVALID", resourceCulture);
            }
        }
        public static string DUPLICATING_ITEM {
            get {
                return ResourceManager.GetString("DUPLICATING_ITEM", resourceCulture);
            }
        }
        public static string EDIT {
            get {
                return ResourceManager.GetString("EDIT", resourceCulture);
            }
        }
        public static string EDIT_FIELDS {
            get {
                return ResourceManager.GetString("EDIT_FIELDS", resourceCulture);
            }
        }
        public static string EDIT_ITEM {
            get {
                return ResourceManager.GetString("EDIT_ITEM", resourceCulture);
            }
        }
        public static string EDIT_WITH_NAME {
            get {
                return ResourceManager.GetString("EDIT_WITH_NAME", resourceCulture);
            }
        }
        public static string EMAIL {
            get {
                return ResourceManager.GetString("EMAIL", resourceCulture);
            }
        }
        public static string EMAIL_ADDRESS {
            get {
                return ResourceManager.GetString("EMAIL_ADDRESS", resourceCulture);
            }
        }
        public static string EMAIL_ADDRESSES {
            get {
                return ResourceManager.GetString("EMAIL_ADDRESSES", resourceCulture);
            }
        }
        public static string EMAIL_AND_PHONE {
            get {
                return ResourceManager.GetString("EMAIL_AND_PHONE", resourceCulture);
            }
        }
        public static string EMBED {
            get {
                return ResourceManager.GetString("EMBED", resourceCulture);
            }
        }
        public static string EMBED_CODE {
            get {
                return ResourceManager.GetString("EMBED_CODE", resourceCulture);
            }
        }
        public static string EMERGENCY_BACKUP_CODE {
            get {
                return ResourceManager.GetString("EMERGENCY_BACKUP_CODE", resourceCulture);
            }
        }
        public static string ENABLE {
            get {
                return ResourceManager.GetString("ENABLE", resourceCulture);
            }
        }
        public static string ENABLE_FEATURE {
            get {
                return ResourceManager.GetString("ENABLE_FEATURE", resourceCulture);
            }
        }
        public static string ENABLED {
            get {
                return ResourceManager.GetString("ENABLED", resourceCulture);
            }
        }
        public static string END_USER_LICENSE_AGREEMENT {
            get {
                return ResourceManager.GetString("END_USER_LICENSE_AGREEMENT", resourceCulture);
            }
        }
        public static string ENDS_WITH {
            get {
                return ResourceManager.GetString("ENDS_WITH", resourceCulture);
            }
        }
        public static string ENTER_A_DESCRIPTION {
            get {
                return ResourceManager.GetString("ENTER_A_DESCRIPTION", resourceCulture);
            }
        }
        public static string ENTER_A_DESCRIPTION_OPTIONAL {
            get {
                return ResourceManager.GetString("ENTER_A_DESCRIPTION_OPTIONAL", resourceCulture);
            }
        }
        public static string ENTER_CURRENT_PASSCODE {
            get {
                return ResourceManager.GetString("ENTER_CURRENT_PASSCODE", resourceCulture);
            }
        }
        public static string ENTER_CURRENT_PASSWORD {
            get {
                return ResourceManager.GetString("ENTER_CURRENT_PASSWORD", resourceCulture);
            }
        }
        public static string ENTER_JOIN_CODE {
            get {
                return ResourceManager.GetString("ENTER_JOIN_CODE", resourceCulture);
            }
        }
        public static string ENTER_NAME {
            get {
                return ResourceManager.GetString("ENTER_NAME", resourceCulture);
            }
        }
        public static string ENTER_NEW_NAME {
            get {
                return ResourceManager.GetString("ENTER_NEW_NAME", resourceCulture);
            }
        }
        public static string ENTER_NEW_PASSWORD {
            get {
                return ResourceManager.GetString("ENTER_NEW_PASSWORD", resourceCulture);
            }
        }
        public static string ENTER_PASSWORD {
            get {
                return ResourceManager.GetString("ENTER_PASSWORD", resourceCulture);
            }
        }
        public static string ENTER_SEARCH_QUERY {
            get {
                return ResourceManager.GetString("ENTER_SEARCH_QUERY", resourceCulture);
            }
        }
        public static string ENTER_SEARCH_QUERY_OR_BUILD {
            get {
                return ResourceManager.GetString("ENTER_SEARCH_QUERY_OR_BUILD", resourceCulture);
            }
        }
        public static string ENTER_SHORTCUT {
            get {
                return ResourceManager.GetString("ENTER_SHORTCUT", resourceCulture);
            }
        }
        public static string ENTER_USERNAME {
            get {
                return ResourceManager.GetString("ENTER_USERNAME", resourceCulture);
            }
        }
        public static string ERROR {
            get {
                return ResourceManager.GetString("ERROR", resourceCulture);
            }
        }
        public static string ERROR_ALREADY_MEMBER {
            get {
                return ResourceManager.GetString("ERROR_ALREADY_MEMBER", resourceCulture);
            }
        }
        public static string ERROR_CANNOT_MODIFY_NAME_OFFLINE {
            get {
                return ResourceManager.GetString("ERROR_CANNOT_MODIFY_NAME_OFFLINE", resourceCulture);
            }
        }
        public static string ERROR_CANNOT_MODIFY_OFFLINE_FILES {
            get {
                return ResourceManager.GetString("ERROR_CANNOT_MODIFY_OFFLINE_FILES", resourceCulture);
            }
        }
        public static string ERROR_CANNOT_MOVE_DIRECTORY_TO_NEW_SHARE {
            get {
                return ResourceManager.GetString("ERROR_CANNOT_MOVE_DIRECTORY_TO_NEW_SHARE", resourceCulture);
            }
        }
        public static string ERROR_CANNOT_WRITE_READONLY_SHARE {
            get {
                return ResourceManager.GetString("ERROR_CANNOT_WRITE_READONLY_SHARE", resourceCulture);
            }
        }
        public static string ERROR_CANNOT_WRITE_TO_ROOT {
            get {
                return ResourceManager.GetString("ERROR_CANNOT_WRITE_TO_ROOT", resourceCulture);
            }
        }
        public static string ERROR_CHECKIN_FAILED {
            get {
                return ResourceManager.GetString("ERROR_CHECKIN_FAILED", resourceCulture);
            }
        }
        public static string ERROR_CHECKOUT_BY_OTHER {
            get {
                return ResourceManager.GetString("ERROR_CHECKOUT_BY_OTHER", resourceCulture);
            }
        }
        public static string ERROR_CHECKOUT_DETAILS_INVALID {
            get {
                return ResourceManager.GetString("ERROR_CHECKOUT_DETAILS_INVALID", resourceCulture);
            }
        }
        public static string ERROR_CHECKOUT_FAILED {
            get {
                return ResourceManager.GetString("ERROR_CHECKOUT_FAILED", resourceCulture);
            }
        }
        public static string ERROR_CHECKOUTS_DISABLED {
            get {
                return ResourceManager.GetString("ERROR_CHECKOUTS_DISABLED", resourceCulture);
            }
        }
        public static string ERROR_CLIENT_ACCESS_DISABLED {
            get {
                return ResourceManager.GetString("ERROR_CLIENT_ACCESS_DISABLED", resourceCulture);
            }
        }
        public static string ERROR_CODE_NOT_ACCEPTED {
            get {
                return ResourceManager.GetString("ERROR_CODE_NOT_ACCEPTED", resourceCulture);
            }
        }
        public static string ERROR_COPY_TO_CLIPBOARD {
            get {
                return ResourceManager.GetString("ERROR_COPY_TO_CLIPBOARD", resourceCulture);
            }
        }
        public static string ERROR_CREATING_FOLDER_OFFLINE {
            get {
                return ResourceManager.GetString("ERROR_CREATING_FOLDER_OFFLINE", resourceCulture);
            }
        }
        public static string ERROR_DATABASE_CONNECTION {
            get {
                return ResourceManager.GetString("ERROR_DATABASE_CONNECTION", resourceCulture);
            }
        }
        public static string ERROR_DEVICE_ACCESS_REVOKED {
            get {
                return ResourceManager.GetString("ERROR_DEVICE_ACCESS_REVOKED", resourceCulture);
            }
        }
        public static string ERROR_DIRECTORY_CONTAINS_UPLOADS {
            get {
                return ResourceManager.GetString("ERROR_DIRECTORY_CONTAINS_UPLOADS", resourceCulture);
            }
        }
        public static string ERROR_DUPLICATE_ACCOUNT {
            get {
                return ResourceManager.GetString("ERROR_DUPLICATE_ACCOUNT", resourceCulture);
            }
        }
        public static string ERROR_FAILED_TO_CLEAR_CACHE {
            get {
                return ResourceManager.GetString("ERROR_FAILED_TO_CLEAR_CACHE", resourceCulture);
            }
        }
        public static string ERROR_FATAL {
            get {
                return ResourceManager.GetString("ERROR_FATAL", resourceCulture);
            }
        }
        public static string ERROR_FILE_IN_USE {
            get {
                return ResourceManager.GetString("ERROR_FILE_IN_USE", resourceCulture);
            }
        }
        public static string ERROR_FOLDER_INTO_SELF {
            get {
                return ResourceManager.GetString("ERROR_FOLDER_INTO_SELF", resourceCulture);
            }
        }
        public static string ERROR_GENERIC {
            get {
                return ResourceManager.GetString("ERROR_GENERIC", resourceCulture);
            }
        }
        public static string ERROR_GROUP_OWNER {
            get {
                return ResourceManager.GetString("ERROR_GROUP_OWNER", resourceCulture);
            }
        }
        public static string ERROR_ITEM_MOVED_OR_DELETED {
            get {
                return ResourceManager.GetString("ERROR_ITEM_MOVED_OR_DELETED", resourceCulture);
            }
        }
        public static string ERROR_LICENSE_INVALID_OR_EXPIRED {
            get {
                return ResourceManager.GetString("ERROR_LICENSE_INVALID_OR_EXPIRED", resourceCulture);
            }
        }
        public static string ERROR_LINK_FILE_NOT_FOUND {
            get {
                return ResourceManager.GetString("ERROR_LINK_FILE_NOT_FOUND", resourceCulture);
            }
        }
        public static string ERROR_LOGIN_CONNECTION_REFUSED {
            get {
                return ResourceManager.GetString("ERROR_LOGIN_CONNECTION_REFUSED", resourceCulture);
            }
        }
        public static string ERROR_LOGIN_FAILED {
            get {
                return ResourceManager.GetString("ERROR_LOGIN_FAILED", resourceCulture);
            }
        }
        public static string ERROR_LOGIN_FAILED_CREDENTIALS {
            get {
                return ResourceManager.GetString("ERROR_LOGIN_FAILED_CREDENTIALS", resourceCulture);
            }
        }
        public static string ERROR_LOGIN_FAILED_NOT_FOUND {
            get {
                return ResourceManager.GetString("ERROR_LOGIN_FAILED_NOT_FOUND", resourceCulture);
            }
        }
        public static string ERROR_LOGIN_FAILED_TIMED_OUT {
            get {
                return ResourceManager.GetString("ERROR_LOGIN_FAILED_TIMED_OUT", resourceCulture);
            }
        }
        public static string ERROR_LOGIN_MAX_DEVICES {
            get {
                return ResourceManager.GetString("ERROR_LOGIN_MAX_DEVICES", resourceCulture);
            }
        }
        public static string ERROR_LOGIN_MAX_USERS {
            get {
                return ResourceManager.GetString("ERROR_LOGIN_MAX_USERS", resourceCulture);
            }
        }
        public static string ERROR_LOGON_TIME {
            get {
                return ResourceManager.GetString("ERROR_LOGON_TIME", resourceCulture);
            }
        }
        public static string ERROR_NO_APP_FOR_NAME {
            get {
                return ResourceManager.GetString("ERROR_NO_APP_FOR_NAME", resourceCulture);
            }
        }
        public static string ERROR_NO_APP_INSTALLED {
            get {
                return ResourceManager.GetString("ERROR_NO_APP_INSTALLED", resourceCulture);
            }
        }
        public static string ERROR_NO_CONNECTION {
            get {
                return ResourceManager.GetString("ERROR_NO_CONNECTION", resourceCulture);
            }
        }
        public static string ERROR_NO_PERMISSION_SHARED_FOLDER {
            get {
                return ResourceManager.GetString("ERROR_NO_PERMISSION_SHARED_FOLDER", resourceCulture);
            }
        }
        public static string ERROR_NO_PERMISSION_SP {
            get {
                return ResourceManager.GetString("ERROR_NO_PERMISSION_SP", resourceCulture);
            }
        }
        public static string ERROR_NO_UPLOAD_PERMISSION_SHARED_FOLDER {
            get {
                return ResourceManager.GetString("ERROR_NO_UPLOAD_PERMISSION_SHARED_FOLDER", resourceCulture);
            }
        }
        public static string ERROR_NO_WIFI_NETWORK {
            get {
                return ResourceManager.GetString("ERROR_NO_WIFI_NETWORK", resourceCulture);
            }
        }
        public static string ERROR_NOT_FOUND_ONLINE {
            get {
                return ResourceManager.GetString("ERROR_NOT_FOUND_ONLINE", resourceCulture);
            }
        }
        public static string ERROR_OFFLINE_CHANGES {
            get {
                return ResourceManager.GetString("ERROR_OFFLINE_CHANGES", resourceCulture);
            }
        }
        public static string ERROR_PASSWORD_COMPLEXITY {
            get {
                return ResourceManager.GetString("ERROR_PASSWORD_COMPLEXITY", resourceCulture);
            }
        }
        public static string ERROR_PASSWORD_INCORRECT {
            get {
                return ResourceManager.GetString("ERROR_PASSWORD_INCORRECT", resourceCulture);
            }
        }
        public static string ERROR_PASSWORD_PWNED {
            get {
                return ResourceManager.GetString("ERROR_PASSWORD_PWNED", resourceCulture);
            }
        }
        public static string ERROR_PASSWORD_VALIDATION {
            get {
                return ResourceManager.GetString("ERROR_PASSWORD_VALIDATION", resourceCulture);
            }
        }
        public static string ERROR_PLATFORM_VERSION {
            get {
                return ResourceManager.GetString("ERROR_PLATFORM_VERSION", resourceCulture);
            }
        }
        public static string ERROR_UPLOAD_SIZE_MISMATCH {
            get {
                return ResourceManager.GetString("ERROR_UPLOAD_SIZE_MISMATCH", resourceCulture);
            }
        }
        public static string ERROR_UPLOADING_NAME {
            get {
                return ResourceManager.GetString("ERROR_UPLOADING_NAME", resourceCulture);
            }
        }
        public static string ERROR_VALIDATION {
            get {
                return ResourceManager.GetString("ERROR_VALIDATION", resourceCulture);
            }
        }
        public static string ERROR_ZIP_REQUIRES_PASSWORD {
            get {
                return ResourceManager.GetString("ERROR_ZIP_REQUIRES_PASSWORD", resourceCulture);
            }
        }
        public static string EVENTS {
            get {
                return ResourceManager.GetString("EVENTS", resourceCulture);
            }
        }
        public static string EXIT {
            get {
                return ResourceManager.GetString("EXIT", resourceCulture);
            }
        }
        public static string EXIT_BY_SHUTDOWN {
            get {
                return ResourceManager.GetString("EXIT_BY_SHUTDOWN", resourceCulture);
            }
        }
        public static string EXIT_CONFIRMATION {
            get {
                return ResourceManager.GetString("EXIT_CONFIRMATION", resourceCulture);
            }
        }
        public static string EXIT_EDITING {
            get {
                return ResourceManager.GetString("EXIT_EDITING", resourceCulture);
            }
        }
        public static string EXIT_IN_PROCESS {
            get {
                return ResourceManager.GetString("EXIT_IN_PROCESS", resourceCulture);
            }
        }
        public static string EXPAND_MY_FILES {
            get {
                return ResourceManager.GetString("EXPAND_MY_FILES", resourceCulture);
            }
        }
        public static string EXPIRED {
            get {
                return ResourceManager.GetString("EXPIRED", resourceCulture);
            }
        }
        public static string EXPIRES {
            get {
                return ResourceManager.GetString("EXPIRES", resourceCulture);
            }
        }
        public static string EXPIRES_ON {
            get {
                return ResourceManager.GetString("EXPIRES_ON", resourceCulture);
            }
        }
        public static string EXPIRES_ON_DOWNLOAD {
            get {
                return ResourceManager.GetString("EXPIRES_ON_DOWNLOAD", resourceCulture);
            }
        }
        public static string EXPIRY_DATE {
            get {
                return ResourceManager.GetString("EXPIRY_DATE", resourceCulture);
            }
        }
        public static string EXPORT {
            get {
                return ResourceManager.GetString("EXPORT", resourceCulture);
            }
        }
        public static string EXPORT_AS_FILE {
            get {
                return ResourceManager.GetString("EXPORT_AS_FILE", resourceCulture);
            }
        }
        public static string EXPORT_SEARCH {
            get {
                return ResourceManager.GetString("EXPORT_SEARCH", resourceCulture);
            }
        }
        public static string EXPORTING {
            get {
                return ResourceManager.GetString("EXPORTING", resourceCulture);
            }
        }
        public static string EXTERNAL {
            get {
                return ResourceManager.GetString("EXTERNAL", resourceCulture);
            }
        }
        public static string EXTERNAL_USERS {
            get {
                return ResourceManager.GetString("EXTERNAL_USERS", resourceCulture);
            }
        }
        public static string EXTERNAL_USERS_CAN_UPLOAD {
            get {
                return ResourceManager.GetString("EXTERNAL_USERS_CAN_UPLOAD", resourceCulture);
            }
        }
        public static string FACE_ID {
            get {
                return ResourceManager.GetString("FACE_ID", resourceCulture);
            }
        }
        public static string FAILED {
            get {
                return ResourceManager.GetString("FAILED", resourceCulture);
            }
        }
        public static string FAILED_TO_OPEN_ITEM {
            get {
                return ResourceManager.GetString("FAILED_TO_OPEN_ITEM", resourceCulture);
            }
        }
        public static string FAILED_TO_REMOVE_LINK {
            get {
                return ResourceManager.GetString("FAILED_TO_REMOVE_LINK", resourceCulture);
            }
        }
        public static string FAILED_TO_SAVE {
            get {
                return ResourceManager.GetString("FAILED_TO_SAVE", resourceCulture);
            }
        }
        public static string FAILED_TO_SAVE_FILE {
            get {
                return ResourceManager.GetString("FAILED_TO_SAVE_FILE", resourceCulture);
            }
        }
        public static string FAILED_UPLOADS {
            get {
                return ResourceManager.GetString("FAILED_UPLOADS", resourceCulture);
            }
        }
        public static string FATAL_ERROR {
            get {
                return ResourceManager.GetString("FATAL_ERROR", resourceCulture);
            }
        }
        public static string FEATURE_NOT_AVAILABLE {
            get {
                return ResourceManager.GetString("FEATURE_NOT_AVAILABLE", resourceCulture);
            }
        }
        public static string FIELDS {
            get {
                return ResourceManager.GetString("FIELDS", resourceCulture);
            }
        }
        public static string FILE {
            get {
                return ResourceManager.GetString("FILE", resourceCulture);
            }
        }
        public static string FILE_NAME_EXISTS {
            get {
                return ResourceManager.GetString("FILE_NAME_EXISTS", resourceCulture);
            }
        }
    }
}
