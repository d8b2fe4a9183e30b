namespace Galsatec.Properties {
    public partial class Strings {
        
        public static string NOTIFY_ME_ON_DOWNLOAD {
            get {
                return ResourceManager.GetString("NOTIFY_ME_ON_DOWNLOAD", resourceCulture);
            }
        }
        
        public static string NOW {
            get {
                return ResourceManager.GetString("NOW", resourceCulture);
            }
        }
        
        public static string NUMBER {
            get {
                return ResourceManager.GetString("NUMBER", resourceCulture);
            }
        }
        
        public static string OFF {
            get {
                return ResourceManager.GetString("OFF", resourceCulture);
            }
        }
        
        public static string OFFICE_ASSIST_ALLOW_OPEN {
            get {
                return ResourceManager.GetString("OFFICE_ASSIST_ALLOW_OPEN", resourceCulture);
            }
        }
        
        public static string OFFICE_AUTO_CHECKOUTS {
            get {
                return ResourceManager.GetString("OFFICE_AUTO_CHECKOUTS", resourceCulture);
            }
        }
        
        public static string OFFICE_AUTO_CHECKOUTS_CONFLICT_MESSAGE {
            get {
                return ResourceManager.GetString("OFFICE_AUTO_CHECKOUTS_CONFLICT_MESSAGE", resourceCulture);
            }
        }
        
        public static string OFFLINE {
            get {
                return ResourceManager.GetString("OFFLINE", resourceCulture);
            }
        }
        
        public static string OFFLINE_FILES {
            get {
                return ResourceManager.GetString("OFFLINE_FILES", resourceCulture);
            }
        }
        
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        public static string OLDER {
            get {
                return ResourceManager.GetString("OLDER", resourceCulture);
            }
        }
        
        public static string ON {
            get {
                return ResourceManager.GetString("ON", resourceCulture);
            }
        }
        
        public static string ON_DATE {
            get {
                return ResourceManager.GetString("ON_DATE", resourceCulture);
            }
        }
        
        public static string ON_DOWNLOAD {
            get {
                return ResourceManager.GetString("ON_DOWNLOAD", resourceCulture);
            }
        }
        
        public static string ONE_MEMBER {
            get {
                return ResourceManager.GetString("ONE_MEMBER", resourceCulture);
            }
        }
        
        public static string ONE_RESULT {
            get {
                return ResourceManager.GetString("ONE_RESULT", resourceCulture);
            }
        }
        
        public static string ONLINE {
            get {
                return ResourceManager.GetString("ONLINE", resourceCulture);
            }
        }
        
        public static string ONLY_IF_BOOKMARKED {
            get {
                return ResourceManager.GetString("ONLY_IF_BOOKMARKED", resourceCulture);
            }
        }
        
        public static string OPEN {
            get {
                return ResourceManager.GetString("OPEN", resourceCulture);
            }
        }
        
        public static string OPEN_CONTAINING_FOLDER {
            get {
                return ResourceManager.GetString("OPEN_CONTAINING_FOLDER", resourceCulture);
            }
        }
        
        public static string OPEN_DRIVE {
            get {
                return ResourceManager.GetString("OPEN_DRIVE", resourceCulture);
            }
        }
        
        public static string OPEN_DRIVE_AT_STARTUP {
            get {
                return ResourceManager.GetString("OPEN_DRIVE_AT_STARTUP", resourceCulture);
            }
        }
        
        public static string OPEN_FILE {
            get {
                return ResourceManager.GetString("OPEN_FILE", resourceCulture);
            }
        }
        
        public static string OPEN_FILES {
            get {
                return ResourceManager.GetString("OPEN_FILES", resourceCulture);
            }
        }
        
        public static string OPEN_LOCATION {
            get {
                return ResourceManager.GetString("OPEN_LOCATION", resourceCulture);
            }
        }
        
        public static string OPEN_WITH_OFFICE {
            get {
                return ResourceManager.GetString("OPEN_WITH_OFFICE", resourceCulture);
            }
        }
        
        public static string OPEN_WITH_VIEWER {
            get {
                return ResourceManager.GetString("OPEN_WITH_VIEWER", resourceCulture);
            }
        }
        
        public static string OPTIONAL {
            get {
                return ResourceManager.GetString("OPTIONAL", resourceCulture);
            }
        }
        
        public static string OPTIONS {
            get {
                return ResourceManager.GetString("OPTIONS", resourceCulture);
            }
        }
        
        public static string OR {
            get {
                return ResourceManager.GetString("OR", resourceCulture);
            }
        }
        
        public static string ORIGINAL {
            get {
                return ResourceManager.GetString("ORIGINAL", resourceCulture);
            }
        }
        
        public static string OTHER_APPS {
            get {
                return ResourceManager.GetString("OTHER_APPS", resourceCulture);
            }
        }
        
        public static string OVERWRITE {
            get {
                return ResourceManager.GetString("OVERWRITE", resourceCulture);
            }
        }
        
        public static string OWNER {
            get {
                return ResourceManager.GetString("OWNER", resourceCulture);
            }
        }
        
        public static string OWNER_MEMBER_COUNT {
            get {
                return ResourceManager.GetString("OWNER_MEMBER_COUNT", resourceCulture);
            }
        }
        
        public static string PAGE_COUNT {
            get {
                return ResourceManager.GetString("PAGE_COUNT", resourceCulture);
            }
        }
        
        public static string PAGE_NUM {
            get {
                return ResourceManager.GetString("PAGE_NUM", resourceCulture);
            }
        }
        
        public static string PAGE_NUM_OF_TOTAL {
            get {
                return ResourceManager.GetString("PAGE_NUM_OF_TOTAL", resourceCulture);
            }
        }
        
        public static string PAGE_THUMBNAILS {
            get {
                return ResourceManager.GetString("PAGE_THUMBNAILS", resourceCulture);
            }
        }
        
        public static string PASSCODE {
            get {
                return ResourceManager.GetString("PASSCODE", resourceCulture);
            }
        }
        
        public static string PASSCODE_INCORRECT {
            get {
                return ResourceManager.GetString("PASSCODE_INCORRECT", resourceCulture);
            }
        }
        
        public static string PASSCODE_REQUIRED {
            get {
                return ResourceManager.GetString("PASSCODE_REQUIRED", resourceCulture);
            }
        }
        
        public static string PASSWORD {
            get {
                return ResourceManager.GetString("PASSWORD", resourceCulture);
            }
        }
        
        public static string PASSWORD_CHANGE_DISABLED {
            get {
                return ResourceManager.GetString("PASSWORD_CHANGE_DISABLED", resourceCulture);
            }
        }
        
        public static string PASSWORD_CHANGED {
            get {
                return ResourceManager.GetString("PASSWORD_CHANGED", resourceCulture);
            }
        }
        
        public static string PASSWORD_CONTROL {
            get {
                return ResourceManager.GetString("PASSWORD_CONTROL", resourceCulture);
            }
        }
        
        public static string PASSWORD_DISABLED {
            get {
                return ResourceManager.GetString("PASSWORD_DISABLED", resourceCulture);
            }
        }
        
        public static string PASSWORD_FOR_NAME {
            get {
                return ResourceManager.GetString("PASSWORD_FOR_NAME", resourceCulture);
            }
        }
        
        public static string PASSWORD_INCORRECT {
            get {
                return ResourceManager.GetString("PASSWORD_INCORRECT", resourceCulture);
            }
        }
        
        public static string PASSWORD_MANAGEMENT_DISABLED {
            get {
                return ResourceManager.GetString("PASSWORD_MANAGEMENT_DISABLED", resourceCulture);
            }
        }
        
        public static string PASSWORD_MAX_LENGTH {
            get {
                return ResourceManager.GetString("PASSWORD_MAX_LENGTH", resourceCulture);
            }
        }
        
        public static string PASSWORD_MIN_LENGTH {
            get {
                return ResourceManager.GetString("PASSWORD_MIN_LENGTH", resourceCulture);
            }
        }
        
        public static string PASSWORD_MISMATCH {
            get {
                return ResourceManager.GetString("PASSWORD_MISMATCH", resourceCulture);
            }
        }
        
        public static string PASSWORD_MUST_CONTAIN {
            get {
                return ResourceManager.GetString("PASSWORD_MUST_CONTAIN", resourceCulture);
            }
        }
        
        public static string PASSWORD_NUM_LOWERCASE {
            get {
                return ResourceManager.GetString("PASSWORD_NUM_LOWERCASE", resourceCulture);
            }
        }
        
        public static string PASSWORD_NUM_NUMERIC {
            get {
                return ResourceManager.GetString("PASSWORD_NUM_NUMERIC", resourceCulture);
            }
        }
        
        public static string PASSWORD_NUM_SPECIAL {
            get {
                return ResourceManager.GetString("PASSWORD_NUM_SPECIAL", resourceCulture);
            }
        }
        
        public static string PASSWORD_NUM_UPPERCASE {
            get {
                return ResourceManager.GetString("PASSWORD_NUM_UPPERCASE", resourceCulture);
            }
        }
        
        public static string PASSWORD_SECURITY_BREACH_MESSAGE {
            get {
                return ResourceManager.GetString("PASSWORD_SECURITY_BREACH_MESSAGE", resourceCulture);
            }
        }
        
        public static string PATH {
            get {
                return ResourceManager.GetString("PATH", resourceCulture);
            }
        }
        
        public static string PATH_RULE {
            get {
                return ResourceManager.GetString("PATH_RULE", resourceCulture);
            }
        }
        
        public static string PATH_VARIABLES {
            get {
                return ResourceManager.GetString("PATH_VARIABLES", resourceCulture);
            }
        }
        
        public static string PENDING {
            get {
                return ResourceManager.GetString("PENDING", resourceCulture);
            }
        }
        
        public static string PERMISSION_DENIED {
            get {
                return ResourceManager.GetString("PERMISSION_DENIED", resourceCulture);
            }
        }
        
        public static string PERSONAL {
            get {
                return ResourceManager.GetString("PERSONAL", resourceCulture);
            }
        }
        
        public static string PERSONAL_EMAIL_ADDRESS {
            get {
                return ResourceManager.GetString("PERSONAL_EMAIL_ADDRESS", resourceCulture);
            }
        }
        
        public static string PERSONAL_PHONE_NUMBER {
            get {
                return ResourceManager.GetString("PERSONAL_PHONE_NUMBER", resourceCulture);
            }
        }
        
        public static string PHONE {
            get {
                return ResourceManager.GetString("PHONE", resourceCulture);
            }
        }
        
        public static string PHONE_NUMBER {
            get {
                return ResourceManager.GetString("PHONE_NUMBER", resourceCulture);
            }
        }
        
        public static string PHONE_NUMBERS {
            get {
                return ResourceManager.GetString("PHONE_NUMBERS", resourceCulture);
            }
        }
        
        public static string PHOTO {
            get {
                return ResourceManager.GetString("PHOTO", resourceCulture);
            }
        }
        
        public static string PHOTOS {
            get {
                return ResourceManager.GetString("PHOTOS", resourceCulture);
            }
        }
        
        public static string PIN {
            get {
                return ResourceManager.GetString("PIN", resourceCulture);
            }
        }
        
        public static string PINNED {
            get {
                return ResourceManager.GetString("PINNED", resourceCulture);
            }
        }
        
        public static string PINNED_FILES {
            get {
                return ResourceManager.GetString("PINNED_FILES", resourceCulture);
            }
        }
        
        public static string PINNED_FILES_EXPLANATION {
            get {
                return ResourceManager.GetString("PINNED_FILES_EXPLANATION", resourceCulture);
            }
        }
        
        public static string PLATFORM_DENIED {
            get {
                return ResourceManager.GetString("PLATFORM_DENIED", resourceCulture);
            }
        }
        
        public static string PLEASE_WAIT {
            get {
                return ResourceManager.GetString("PLEASE_WAIT", resourceCulture);
            }
        }
        
        public static string PLUS_N_MORE {
            get {
                return ResourceManager.GetString("PLUS_N_MORE", resourceCulture);
            }
        }
        
        public static string POINTER_CANNOT_BE_MODIFIED {
            get {
                return ResourceManager.GetString("POINTER_CANNOT_BE_MODIFIED", resourceCulture);
            }
        }
        
        public static string POPUP_BLOCKED {
            get {
                return ResourceManager.GetString("POPUP_BLOCKED", resourceCulture);
            }
        }
        
        public static string PRE_GENERATE_UPLOAD_FOLDERS {
            get {
                return ResourceManager.GetString("PRE_GENERATE_UPLOAD_FOLDERS", resourceCulture);
            }
        }
        
        public static string PREPARING {
            get {
                return ResourceManager.GetString("PREPARING", resourceCulture);
            }
        }
        
        public static string PRESENTATION {
            get {
                return ResourceManager.GetString("PRESENTATION", resourceCulture);
            }
        }
        
        public static string PRESERVE_FILES_ON_SIGN_OUT {
            get {
                return ResourceManager.GetString("PRESERVE_FILES_ON_SIGN_OUT", resourceCulture);
            }
        }
        
        public static string PRESS_RECORD_TO_START {
            get {
                return ResourceManager.GetString("PRESS_RECORD_TO_START", resourceCulture);
            }
        }
        
        public static string PREVIEW {
            get {
                return ResourceManager.GetString("PREVIEW", resourceCulture);
            }
        }
        
        public static string PREVIOUS {
            get {
                return ResourceManager.GetString("PREVIOUS", resourceCulture);
            }
        }
        
        public static string PREVIOUS_FILE {
            get {
                return ResourceManager.GetString("PREVIOUS_FILE", resourceCulture);
            }
        }
        
        public static string PREVIOUS_RESULT {
            get {
                return ResourceManager.GetString("PREVIOUS_RESULT", resourceCulture);
            }
        }
        
        public static string PRIVACY_POLICY {
            get {
                return ResourceManager.GetString("PRIVACY_POLICY", resourceCulture);
            }
        }
        
        public static string PROGRESS {
            get {
                return ResourceManager.GetString("PROGRESS", resourceCulture);
            }
        }
        
        public static string PROMPT {
            get {
                return ResourceManager.GetString("PROMPT", resourceCulture);
            }
        }
        
        public static string PROXY_ADDRESS {
            get {
                return ResourceManager.GetString("PROXY_ADDRESS", resourceCulture);
            }
        }
        
        public static string PUBLIC {
            get {
                return ResourceManager.GetString("PUBLIC", resourceCulture);
            }
        }
        
        public static string PUBLIC_LINK {
            get {
                return ResourceManager.GetString("PUBLIC_LINK", resourceCulture);
            }
        }
        
        public static string PUBLIC_LINK_FOR_NAME {
            get {
                return ResourceManager.GetString("PUBLIC_LINK_FOR_NAME", resourceCulture);
            }
        }
        
        public static string PUBLIC_USER {
            get {
                return ResourceManager.GetString("PUBLIC_USER", resourceCulture);
            }
        }
        
        public static string PUBLIC_VIEWS {
            get {
                return ResourceManager.GetString("PUBLIC_VIEWS", resourceCulture);
            }
        }
        
        public static string QUERY {
            get {
                return ResourceManager.GetString("QUERY", resourceCulture);
            }
        }
        
        public static string QUERY_BUILDER {
            get {
                return ResourceManager.GetString("QUERY_BUILDER", resourceCulture);
            }
        }
        
        public static string QUICK_ADD {
            get {
                return ResourceManager.GetString("QUICK_ADD", resourceCulture);
            }
        }
        
        public static string QUIT {
            get {
                return ResourceManager.GetString("QUIT", resourceCulture);
            }
        }
        
        public static string RE_ENTER_PASSWORD {
            get {
                return ResourceManager.GetString("RE_ENTER_PASSWORD", resourceCulture);
            }
        }
        
        public static string REACHABILITY_WARNING {
            get {
                return ResourceManager.GetString("REACHABILITY_WARNING", resourceCulture);
            }
        }
        
        public static string READONLY {
            get {
                return ResourceManager.GetString("READONLY", resourceCulture);
            }
        }
        
        public static string REBOOT_REQUIRED {
            get {
                return ResourceManager.GetString("REBOOT_REQUIRED", resourceCulture);
            }
        }
        
        public static string RECEIVE_EMAILS {
            get {
                return ResourceManager.GetString("RECEIVE_EMAILS", resourceCulture);
            }
        }
        
        public static string RECEIVE_EMAILS_IN_NAME {
            get {
                return ResourceManager.GetString("RECEIVE_EMAILS_IN_NAME", resourceCulture);
            }
        }
        
        public static string RECEIVED_EMAIL {
            get {
                return ResourceManager.GetString("RECEIVED_EMAIL", resourceCulture);
            }
        }
        
        public static string RECENT_NOTIFICATIONS {
            get {
                return ResourceManager.GetString("RECENT_NOTIFICATIONS", resourceCulture);
            }
        }
        
        public static string RECONNECT_DRIVE {
            get {
                return ResourceManager.GetString("RECONNECT_DRIVE", resourceCulture);
            }
        }
        
        public static string RECORDING {
            get {
                return ResourceManager.GetString("RECORDING", resourceCulture);
            }
        }
        
        public static string REDACT {
            get {
                return ResourceManager.GetString("REDACT", resourceCulture);
            }
        }
        
        public static string REDACT_ALL_MATCHES {
            get {
                return ResourceManager.GetString("REDACT_ALL_MATCHES", resourceCulture);
            }
        }
        
        public static string REDACT_ALL_N_MATCHES {
            get {
                return ResourceManager.GetString("REDACT_ALL_N_MATCHES", resourceCulture);
            }
        }
        
        public static string REDACT_CURRENT_MATCH {
            get {
                return ResourceManager.GetString("REDACT_CURRENT_MATCH", resourceCulture);
            }
        }
        
        public static string REDACT_DRAG_TO_DRAW {
            get {
                return ResourceManager.GetString("REDACT_DRAG_TO_DRAW", resourceCulture);
            }
        }
        
        public static string REDACT_MATCHES {
            get {
                return ResourceManager.GetString("REDACT_MATCHES", resourceCulture);
            }
        }
        
        public static string REDACT_MATCHES_TOOLTIP {
            get {
                return ResourceManager.GetString("REDACT_MATCHES_TOOLTIP", resourceCulture);
            }
        }
        
        public static string REDACT_THIS_MATCH {
            get {
                return ResourceManager.GetString("REDACT_THIS_MATCH", resourceCulture);
            }
        }
        
        public static string REDACTED_N_MATCHES {
            get {
                return ResourceManager.GetString("REDACTED_N_MATCHES", resourceCulture);
            }
        }
        
        public static string REFRESH {
            get {
                return ResourceManager.GetString("REFRESH", resourceCulture);
            }
        }
        
        public static string REFRESH_FAILED {
            get {
                return ResourceManager.GetString("REFRESH_FAILED", resourceCulture);
            }
        }
        
        public static string REFRESH_MY_FILES {
            get {
                return ResourceManager.GetString("REFRESH_MY_FILES", resourceCulture);
            }
        }
        
        public static string REFRESH_SUCCESS {
            get {
                return ResourceManager.GetString("REFRESH_SUCCESS", resourceCulture);
            }
        }
        
        public static string REGISTER {
            get {
                return ResourceManager.GetString("REGISTER", resourceCulture);
            }
        }
        
        public static string REGISTER_NEW_DEVICE {
            get {
                return ResourceManager.GetString("REGISTER_NEW_DEVICE", resourceCulture);
            }
        }
        
        public static string REGISTERED {
            get {
                return ResourceManager.GetString("REGISTERED", resourceCulture);
            }
        }
        
        public static string REGISTERING_PASSKEY {
            get {
                return ResourceManager.GetString("REGISTERING_PASSKEY", resourceCulture);
            }
        }
        
        public static string REGISTERING_PASSKEY_HINT {
            get {
                return ResourceManager.GetString("REGISTERING_PASSKEY_HINT", resourceCulture);
            }
        }
        
        public static string RELAUNCH_FINDER_AT_STARTUP {
            get {
                return ResourceManager.GetString("RELAUNCH_FINDER_AT_STARTUP", resourceCulture);
            }
        }
        
        public static string RELEASE_NOTES {
            get {
                return ResourceManager.GetString("RELEASE_NOTES", resourceCulture);
            }
        }
        
        public static string REMEMBER_MY_CHOICE {
            get {
                return ResourceManager.GetString("REMEMBER_MY_CHOICE", resourceCulture);
            }
        }
        
        public static string REMIND_ME_LATER {
            get {
                return ResourceManager.GetString("REMIND_ME_LATER", resourceCulture);
            }
        }
        
        public static string REMOUNTING_DRIVE {
            get {
                return ResourceManager.GetString("REMOUNTING_DRIVE", resourceCulture);
            }
        }
        
        public static string REMOVE {
            get {
                return ResourceManager.GetString("REMOVE", resourceCulture);
            }
        }
        
        public static string REMOVE_ATTACHMENTS_IN_SIGNATURE {
            get {
                return ResourceManager.GetString("REMOVE_ATTACHMENTS_IN_SIGNATURE", resourceCulture);
            }
        }
        
        public static string REMOVE_BOOKMARK {
            get {
                return ResourceManager.GetString("REMOVE_BOOKMARK", resourceCulture);
            }
        }
        
        public static string REMOVE_BUT_KEEP_BOOKMARK {
            get {
                return ResourceManager.GetString("REMOVE_BUT_KEEP_BOOKMARK", resourceCulture);
            }
        }
        
        public static string REMOVE_DEVICE_CONFIRM {
            get {
                return ResourceManager.GetString("REMOVE_DEVICE_CONFIRM", resourceCulture);
            }
        }
        
        public static string REMOVE_EMAIL_CONFIRM {
            get {
                return ResourceManager.GetString("REMOVE_EMAIL_CONFIRM", resourceCulture);
            }
        }
        
        public static string REMOVE_FROM_DEVICE {
            get {
                return ResourceManager.GetString("REMOVE_FROM_DEVICE", resourceCulture);
            }
        }
        
        public static string REMOVE_FROM_OFFLINE_FILES {
            get {
                return ResourceManager.GetString("REMOVE_FROM_OFFLINE_FILES", resourceCulture);
            }
        }
        
        public static string REMOVE_ITEM {
            get {
                return ResourceManager.GetString("REMOVE_ITEM", resourceCulture);
            }
        }
        
        public static string REMOVE_NAME_FROM_MY_DEVICE {
            get {
                return ResourceManager.GetString("REMOVE_NAME_FROM_MY_DEVICE", resourceCulture);
            }
        }
        
        public static string REMOVE_PHONE_CONFIRM {
            get {
                return ResourceManager.GetString("REMOVE_PHONE_CONFIRM", resourceCulture);
            }
        }
        
        public static string REMOVE_SECURITY_KEY_CONFIRM {
            get {
                return ResourceManager.GetString("REMOVE_SECURITY_KEY_CONFIRM", resourceCulture);
            }
        }
        
        public static string REMOVE_TRUSTED_DEVICE_CONFIRM {
            get {
                return ResourceManager.GetString("REMOVE_TRUSTED_DEVICE_CONFIRM", resourceCulture);
            }
        }
        
        public static string RENAME {
            get {
                return ResourceManager.GetString("RENAME", resourceCulture);
            }
        }
        
        public static string REPEAT_NEW_PASSWORD {
            get {
                return ResourceManager.GetString("REPEAT_NEW_PASSWORD", resourceCulture);
            }
        }
        
        public static string REPLACE {
            get {
                return ResourceManager.GetString("REPLACE", resourceCulture);
            }
        }
        
        public static string REPLY {
            get {
                return ResourceManager.GetString("REPLY", resourceCulture);
            }
        }
        
        public static string REQUIRE_PASSWORD {
            get {
                return ResourceManager.GetString("REQUIRE_PASSWORD", resourceCulture);
            }
        }
        
        public static string RESET {
            get {
                return ResourceManager.GetString("RESET", resourceCulture);
            }
        }
        
        public static string RESET_A_PASSWORD {
            get {
                return ResourceManager.GetString("RESET_A_PASSWORD", resourceCulture);
            }
        }
        
        public static string RESET_KEYCHAIN {
            get {
                return ResourceManager.GetString("RESET_KEYCHAIN", resourceCulture);
            }
        }
        
        public static string RESET_PASSWORD {
            get {
                return ResourceManager.GetString("RESET_PASSWORD", resourceCulture);
            }
        }
        
        public static string RESULT_COUNT {
            get {
                return ResourceManager.GetString("RESULT_COUNT", resourceCulture);
            }
        }
        
        public static string RESULT_COUNT_PLURAL {
            get {
                return ResourceManager.GetString("RESULT_COUNT_PLURAL", resourceCulture);
            }
        }
        
        public static string RESULTS_ACROSS_SHARES {
            get {
                return ResourceManager.GetString("RESULTS_ACROSS_SHARES", resourceCulture);
            }
        }
        
        public static string RETRY {
            get {
                return ResourceManager.GetString("RETRY", resourceCulture);
            }
        }
        
        public static string RUN {
            get {
                return ResourceManager.GetString("RUN", resourceCulture);
            }
        }
        
        public static string RUNNING {
            get {
                return ResourceManager.GetString("RUNNING", resourceCulture);
            }
        }
        
        public static string SAVE {
            get {
                return ResourceManager.GetString("SAVE", resourceCulture);
            }
        }
        
        public static string SAVE_A_COPY {
            get {
                return ResourceManager.GetString("SAVE_A_COPY", resourceCulture);
            }
        }
        
        public static string SAVE_AND_UPLOAD {
            get {
                return ResourceManager.GetString("SAVE_AND_UPLOAD", resourceCulture);
            }
        }
        
        public static string SAVE_AND_UPLOAD_A_COPY {
            get {
                return ResourceManager.GetString("SAVE_AND_UPLOAD_A_COPY", resourceCulture);
            }
        }
        
        public static string SAVE_AS {
            get {
                return ResourceManager.GetString("SAVE_AS", resourceCulture);
            }
        }
        
        public static string SAVE_AS_COPY {
            get {
                return ResourceManager.GetString("SAVE_AS_COPY", resourceCulture);
            }
        }
        
        public static string SAVE_AS_GOOGLE {
            get {
                return ResourceManager.GetString("SAVE_AS_GOOGLE", resourceCulture);
            }
        }
        
        public static string SAVE_AS_IMAGE {
            get {
                return ResourceManager.GetString("SAVE_AS_IMAGE", resourceCulture);
            }
        }
        
        public static string SAVE_AS_OFFICE {
            get {
                return ResourceManager.GetString("SAVE_AS_OFFICE", resourceCulture);
            }
        }
        
        public static string SAVE_AS_OFFICE_OR_GOOGLE {
            get {
                return ResourceManager.GetString("SAVE_AS_OFFICE_OR_GOOGLE", resourceCulture);
            }
        }
        
        public static string SAVE_AS_PDF {
            get {
                return ResourceManager.GetString("SAVE_AS_PDF", resourceCulture);
            }
        }
        
        public static string SAVE_CURRENT_SEARCH {
            get {
                return ResourceManager.GetString("SAVE_CURRENT_SEARCH", resourceCulture);
            }
        }
        
        public static string SAVE_FILE {
            get {
                return ResourceManager.GetString("SAVE_FILE", resourceCulture);
            }
        }
        
        public static string SAVE_FORMAT {
            get {
                return ResourceManager.GetString("SAVE_FORMAT", resourceCulture);
            }
        }
        
        public static string SAVE_HERE {
            get {
                return ResourceManager.GetString("SAVE_HERE", resourceCulture);
            }
        }
        
        public static string SAVE_MESSAGE_BODY_AS {
            get {
                return ResourceManager.GetString("SAVE_MESSAGE_BODY_AS", resourceCulture);
            }
        }
        
        public static string SAVE_SEARCH {
            get {
                return ResourceManager.GetString("SAVE_SEARCH", resourceCulture);
            }
        }
        
        public static string SAVE_TO_GALLERY {
            get {
                return ResourceManager.GetString("SAVE_TO_GALLERY", resourceCulture);
            }
        }
        
        public static string SAVE_TO_MY_DEVICE {
            get {
                return ResourceManager.GetString("SAVE_TO_MY_DEVICE", resourceCulture);
            }
        }
        
        public static string SAVE_TO_PHOTOS {
            get {
                return ResourceManager.GetString("SAVE_TO_PHOTOS", resourceCulture);
            }
        }
        
        public static string SAVED {
            get {
                return ResourceManager.GetString("SAVED", resourceCulture);
            }
        }
        
        public static string SAVED_SEARCHES {
            get {
                return ResourceManager.GetString("SAVED_SEARCHES", resourceCulture);
            }
        }
        
        public static string SCAN_FOLDER_LOCATION {
            get {
                return ResourceManager.GetString("SCAN_FOLDER_LOCATION", resourceCulture);
            }
        }
        
        public static string SCAN_FOLDER_MESSAGE {
            get {
                return ResourceManager.GetString("SCAN_FOLDER_MESSAGE", resourceCulture);
            }
        }
        
        public static string SCAN_WITH_CAMERA {
            get {
                return ResourceManager.GetString("SCAN_WITH_CAMERA", resourceCulture);
            }
        }
        
        public static string SCHEDULE {
            get {
                return ResourceManager.GetString("SCHEDULE", resourceCulture);
            }
        }
        
        public static string SEARCH {
            get {
                return ResourceManager.GetString("SEARCH", resourceCulture);
            }
        }
        
        public static string SEARCH_DISABLED {
            get {
                return ResourceManager.GetString("SEARCH_DISABLED", resourceCulture);
            }
        }
        
        public static string SEARCH_FOR_USERS {
            get {
                return ResourceManager.GetString("SEARCH_FOR_USERS", resourceCulture);
            }
        }
        
        public static string SEARCH_FOR_USERS_AND_GROUPS {
            get {
                return ResourceManager.GetString("SEARCH_FOR_USERS_AND_GROUPS", resourceCulture);
            }
        }
        
        public static string SEARCH_HITS {
            get {
                return ResourceManager.GetString("SEARCH_HITS", resourceCulture);
            }
        }
        
        public static string SEARCH_IN {
            get {
                return ResourceManager.GetString("SEARCH_IN", resourceCulture);
            }
        }
        
        public static string SEARCH_INDEX {
            get {
                return ResourceManager.GetString("SEARCH_INDEX", resourceCulture);
            }
        }
        
        public static string SEARCH_TIPS {
            get {
                return ResourceManager.GetString("SEARCH_TIPS", resourceCulture);
            }
        }
        
        public static string SEARCHING_SHARES_PROGRESS {
            get {
                return ResourceManager.GetString("SEARCHING_SHARES_PROGRESS", resourceCulture);
            }
        }
        
        public static string SECURITY {
            get {
                return ResourceManager.GetString("SECURITY", resourceCulture);
            }
        }
        
        public static string SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE {
            get {
                return ResourceManager.GetString("SECURITY_ANTIVIRUS_DISABLED_OR_OUTOFDATE", resourceCulture);
            }
        }
        
        public static string SECURITY_BITLOCKER_NOT_PROTECTED {
            get {
                return ResourceManager.GetString("SECURITY_BITLOCKER_NOT_PROTECTED", resourceCulture);
            }
        }
        
        public static string SECURITY_DETECT_EXT_THREATS {
            get {
                return ResourceManager.GetString("SECURITY_DETECT_EXT_THREATS", resourceCulture);
            }
        }
        
        public static string SECURITY_DETECT_RENAME_THREATS {
            get {
                return ResourceManager.GetString("SECURITY_DETECT_RENAME_THREATS", resourceCulture);
            }
        }
        
        public static string SECURITY_KEY {
            get {
                return ResourceManager.GetString("SECURITY_KEY", resourceCulture);
            }
        }
        
        public static string SECURITY_KEYS {
            get {
                return ResourceManager.GetString("SECURITY_KEYS", resourceCulture);
            }
        }
        
        public static string SECURITY_SETTINGS {
            get {
                return ResourceManager.GetString("SECURITY_SETTINGS", resourceCulture);
            }
        }
        
        public static string SECURITY_THREAT_DETECTED {
            get {
                return ResourceManager.GetString("SECURITY_THREAT_DETECTED", resourceCulture);
            }
        }
        
        public static string SECURITY_THREAT_DETECTED_FILEVAULT {
            get {
                return ResourceManager.GetString("SECURITY_THREAT_DETECTED_FILEVAULT", resourceCulture);
            }
        }
        
        public static string SECURITY_THREAT_DETECTED_GATEKEEPER {
            get {
                return ResourceManager.GetString("SECURITY_THREAT_DETECTED_GATEKEEPER", resourceCulture);
            }
        }
        
        public static string SELECT {
            get {
                return ResourceManager.GetString("SELECT", resourceCulture);
            }
        }
        
        public static string SELECT_A_FOLDER {
            get {
                return ResourceManager.GetString("SELECT_A_FOLDER", resourceCulture);
            }
        }
        
        public static string SELECT_ALL {
            get {
                return ResourceManager.GetString("SELECT_ALL", resourceCulture);
            }
        }
    }
}
