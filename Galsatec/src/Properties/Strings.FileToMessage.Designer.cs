namespace Galsatec.Properties {
    
    
    public partial class Strings {
        
        public static string FILE_NOT_SUPPORTED_MESSAGE {
            get {
                return ResourceManager.GetString("FILE_NOT_SUPPORTED_MESSAGE", resourceCulture);
            }
        }
        
        public static string FILE_OPERATIONS {
            get {
                return ResourceManager.GetString("FILE_OPERATIONS", resourceCulture);
            }
        }
        
        public static string FILENAME {
            get {
                return ResourceManager.GetString("FILENAME", resourceCulture);
            }
        }
        
        public static string FILES {
            get {
                return ResourceManager.GetString("FILES", resourceCulture);
            }
        }
        
        public static string FILES_ON_MY_DEVICE {
            get {
                return ResourceManager.GetString("FILES_ON_MY_DEVICE", resourceCulture);
            }
        }
        
        public static string FILESYSTEM {
            get {
                return ResourceManager.GetString("FILESYSTEM", resourceCulture);
            }
        }
        
        public static string FILTER {
            get {
                return ResourceManager.GetString("FILTER", resourceCulture);
            }
        }
        
        public static string FINAL_DEADLINE {
            get {
                return ResourceManager.GetString("FINAL_DEADLINE", resourceCulture);
            }
        }
        
        public static string FIND {
            get {
                return ResourceManager.GetString("FIND", resourceCulture);
            }
        }
        
        public static string FIX {
            get {
                return ResourceManager.GetString("FIX", resourceCulture);
            }
        }
        
        public static string FLATTEN_ANNOTATIONS {
            get {
                return ResourceManager.GetString("FLATTEN_ANNOTATIONS", resourceCulture);
            }
        }
        
        public static string FOLDER {
            get {
                return ResourceManager.GetString("FOLDER", resourceCulture);
            }
        }
        
        public static string FOLDERS {
            get {
                return ResourceManager.GetString("FOLDERS", resourceCulture);
            }
        }
        
        public static string GALSATEC_ADDRESS {
            get {
                return ResourceManager.GetString("GALSATEC_ADDRESS", resourceCulture);
            }
        }
        
        public static string GALSATEC_ADDRESS_HINT {
            get {
                return ResourceManager.GetString("GALSATEC_ADDRESS_HINT", resourceCulture);
            }
        }
        
        public static string GALSATEC_APP_NAME {
            get {
                return ResourceManager.GetString("GALSATEC_APP_NAME", resourceCulture);
            }
        }
        
        public static string GALSATEC_DRIVE {
            get {
                return ResourceManager.GetString("GALSATEC_DRIVE", resourceCulture);
            }
        }
        
        public static string GALSATEC_FOR_PLATFORM {
            get {
                return ResourceManager.GetString("GALSATEC_FOR_PLATFORM", resourceCulture);
            }
        }
        
        public static string GALSATEC_IS_LOCKED {
            get {
                return ResourceManager.GetString("GALSATEC_IS_LOCKED", resourceCulture);
            }
        }
        
        public static string GALSATEC_IS_OFFLINE {
            get {
                return ResourceManager.GetString("GALSATEC_IS_OFFLINE", resourceCulture);
            }
        }
        
        public static string GALSATEC_IS_OFFLINE_CANNOT_OPEN_FILE {
            get {
                return ResourceManager.GetString("GALSATEC_IS_OFFLINE_CANNOT_OPEN_FILE", resourceCulture);
            }
        }
        
        public static string GALSATEC_IS_ONLINE {
            get {
                return ResourceManager.GetString("GALSATEC_IS_ONLINE", resourceCulture);
            }
        }
        
        public static string GALSATEC_IS_UPDATING {
            get {
                return ResourceManager.GetString("GALSATEC_IS_UPDATING", resourceCulture);
            }
        }
        
        public static string GALSATEC_READY_TO_SIGN_IN {
            get {
                return ResourceManager.GetString("GALSATEC_READY_TO_SIGN_IN", resourceCulture);
            }
        }
        
        public static string GALSATEC_SETTINGS {
            get {
                return ResourceManager.GetString("GALSATEC_SETTINGS", resourceCulture);
            }
        }
        
        public static string GALSATEC_WEBSITE {
            get {
                return ResourceManager.GetString("GALSATEC_WEBSITE", resourceCulture);
            }
        }
        
        public static string FORGOT_PASSWORD {
            get {
                return ResourceManager.GetString("FORGOT_PASSWORD", resourceCulture);
            }
        }
        
        public static string FORWARD {
            get {
                return ResourceManager.GetString("FORWARD", resourceCulture);
            }
        }
        
        public static string GENERATE_SUPPORT_BUNDLE {
            get {
                return ResourceManager.GetString("GENERATE_SUPPORT_BUNDLE", resourceCulture);
            }
        }
        
        public static string GO_TO_FOLDER {
            get {
                return ResourceManager.GetString("GO_TO_FOLDER", resourceCulture);
            }
        }
        
        public static string GRACE_AI_ASSISTANT {
            get {
                return ResourceManager.GetString("GRACE_AI_ASSISTANT", resourceCulture);
            }
        }
        
        public static string GRACE_ASK_FILES {
            get {
                return ResourceManager.GetString("GRACE_ASK_FILES", resourceCulture);
            }
        }
        
        public static string GRACE_ASK_MASH {
            get {
                return ResourceManager.GetString("GRACE_ASK_MASH", resourceCulture);
            }
        }
        
        public static string GRACE_ASK_SETTINGS {
            get {
                return ResourceManager.GetString("GRACE_ASK_SETTINGS", resourceCulture);
            }
        }
        
        public static string GRACE_BUILD_SEARCH {
            get {
                return ResourceManager.GetString("GRACE_BUILD_SEARCH", resourceCulture);
            }
        }
        
        public static string GRACE_NEW_QUESTION {
            get {
                return ResourceManager.GetString("GRACE_NEW_QUESTION", resourceCulture);
            }
        }
        
        public static string GRACE_SAY {
            get {
                return ResourceManager.GetString("GRACE_SAY", resourceCulture);
            }
        }
        
        public static string GRID_VIEW {
            get {
                return ResourceManager.GetString("GRID_VIEW", resourceCulture);
            }
        }
        
        public static string GROUP {
            get {
                return ResourceManager.GetString("GROUP", resourceCulture);
            }
        }
        
        public static string HAND_IN {
            get {
                return ResourceManager.GetString("HAND_IN", resourceCulture);
            }
        }
        
        public static string HAND_IN_FILE {
            get {
                return ResourceManager.GetString("HAND_IN_FILE", resourceCulture);
            }
        }
        
        public static string HAND_INS_TO_SUB_FOLDERS {
            get {
                return ResourceManager.GetString("HAND_INS_TO_SUB_FOLDERS", resourceCulture);
            }
        }
        
        public static string HAND_OUT {
            get {
                return ResourceManager.GetString("HAND_OUT", resourceCulture);
            }
        }
        
        public static string HANDED_BACK_FILE_TO_NAME {
            get {
                return ResourceManager.GetString("HANDED_BACK_FILE_TO_NAME", resourceCulture);
            }
        }
        
        public static string HANDED_IN_FILE {
            get {
                return ResourceManager.GetString("HANDED_IN_FILE", resourceCulture);
            }
        }
        
        public static string HANDED_IN_FILE_TO_FOLDER {
            get {
                return ResourceManager.GetString("HANDED_IN_FILE_TO_FOLDER", resourceCulture);
            }
        }
        
        public static string HARD_DEADLINE {
            get {
                return ResourceManager.GetString("HARD_DEADLINE", resourceCulture);
            }
        }
        
        public static string HELP {
            get {
                return ResourceManager.GetString("HELP", resourceCulture);
            }
        }
        
        public static string HELP_ACCOUNT_OPTIONS {
            get {
                return ResourceManager.GetString("HELP_ACCOUNT_OPTIONS", resourceCulture);
            }
        }
        
        public static string HELP_ANNOTATION {
            get {
                return ResourceManager.GetString("HELP_ANNOTATION", resourceCulture);
            }
        }
        
        public static string HELP_ANNOTATION_MORE {
            get {
                return ResourceManager.GetString("HELP_ANNOTATION_MORE", resourceCulture);
            }
        }
        
        public static string HELP_CREATE_PDF {
            get {
                return ResourceManager.GetString("HELP_CREATE_PDF", resourceCulture);
            }
        }
        
        public static string HELP_NEW_PAGE {
            get {
                return ResourceManager.GetString("HELP_NEW_PAGE", resourceCulture);
            }
        }
        
        public static string HIDE_ITEM {
            get {
                return ResourceManager.GetString("HIDE_ITEM", resourceCulture);
            }
        }
        
        public static string HIGHLIGHT {
            get {
                return ResourceManager.GetString("HIGHLIGHT", resourceCulture);
            }
        }
        
        public static string HOME {
            get {
                return ResourceManager.GetString("HOME", resourceCulture);
            }
        }
        
        public static string IDLE {
            get {
                return ResourceManager.GetString("IDLE", resourceCulture);
            }
        }
        
        public static string IMAGE {
            get {
                return ResourceManager.GetString("IMAGE", resourceCulture);
            }
        }
        
        public static string IMPERSONATE_USER {
            get {
                return ResourceManager.GetString("IMPERSONATE_USER", resourceCulture);
            }
        }
        
        public static string IMPORT_FAILED {
            get {
                return ResourceManager.GetString("IMPORT_FAILED", resourceCulture);
            }
        }
        
        public static string IMPORT_FILES {
            get {
                return ResourceManager.GetString("IMPORT_FILES", resourceCulture);
            }
        }
        
        public static string IMPORT_OVERVIEW {
            get {
                return ResourceManager.GetString("IMPORT_OVERVIEW", resourceCulture);
            }
        }
        
        public static string IMPORT_PREPARING {
            get {
                return ResourceManager.GetString("IMPORT_PREPARING", resourceCulture);
            }
        }
        
        public static string IMPORT_PREPARING_COUNT_PLURAL {
            get {
                return ResourceManager.GetString("IMPORT_PREPARING_COUNT_PLURAL", resourceCulture);
            }
        }
        
        public static string IMPORT_PREPARING_COUNT_SINGLE {
            get {
                return ResourceManager.GetString("IMPORT_PREPARING_COUNT_SINGLE", resourceCulture);
            }
        }
        
        public static string IMPORT_PROGRESS_PLURAL {
            get {
                return ResourceManager.GetString("IMPORT_PROGRESS_PLURAL", resourceCulture);
            }
        }
        
        public static string IMPORT_PROGRESS_SINGLE {
            get {
                return ResourceManager.GetString("IMPORT_PROGRESS_SINGLE", resourceCulture);
            }
        }
        
        public static string IMPORT_SELECT_DESTINATION {
            get {
                return ResourceManager.GetString("IMPORT_SELECT_DESTINATION", resourceCulture);
            }
        }
        
        public static string IMPORT_SELECT_SOURCE {
            get {
                return ResourceManager.GetString("IMPORT_SELECT_SOURCE", resourceCulture);
            }
        }
        
        public static string IMPORT_SUMMARY {
            get {
                return ResourceManager.GetString("IMPORT_SUMMARY", resourceCulture);
            }
        }
        
        public static string IMPORTING {
            get {
                return ResourceManager.GetString("IMPORTING", resourceCulture);
            }
        }
        
        public static string IN_FOLDER {
            get {
                return ResourceManager.GetString("IN_FOLDER", resourceCulture);
            }
        }
        
        public static string INBOX {
            get {
                return ResourceManager.GetString("INBOX", resourceCulture);
            }
        }
        
        public static string INBOX_FOLDER_BADGE {
            get {
                return ResourceManager.GetString("INBOX_FOLDER_BADGE", resourceCulture);
            }
        }
        
        public static string INDEXES {
            get {
                return ResourceManager.GetString("INDEXES", resourceCulture);
            }
        }
        
        public static string INFO {
            get {
                return ResourceManager.GetString("INFO", resourceCulture);
            }
        }
        
        public static string INK {
            get {
                return ResourceManager.GetString("INK", resourceCulture);
            }
        }
        
        public static string INSTALL_GALSATEC_APPS {
            get {
                return ResourceManager.GetString("INSTALL_GALSATEC_APPS", resourceCulture);
            }
        }
        
        public static string INSTALL_UPDATE {
            get {
                return ResourceManager.GetString("INSTALL_UPDATE", resourceCulture);
            }
        }
        
        public static string INSTALLER_CLOSE_GALSATEC {
            get {
                return ResourceManager.GetString("INSTALLER_CLOSE_GALSATEC", resourceCulture);
            }
        }
        
        public static string INVALID_ITEM {
            get {
                return ResourceManager.GetString("INVALID_ITEM", resourceCulture);
            }
        }
        
        public static string IP_ADDRESS {
            get {
                return ResourceManager.GetString("IP_ADDRESS", resourceCulture);
            }
        }
        
        public static string IP_BLACKLISTED {
            get {
                return ResourceManager.GetString("IP_BLACKLISTED", resourceCulture);
            }
        }
        
        public static string IS {
            get {
                return ResourceManager.GetString("IS", resourceCulture);
            }
        }
        
        public static string IS_EMPTY {
            get {
                return ResourceManager.GetString("IS_EMPTY", resourceCulture);
            }
        }
        
        public static string IS_FOLDER {
            get {
                return ResourceManager.GetString("IS_FOLDER", resourceCulture);
            }
        }
        
        public static string IS_LIKE {
            get {
                return ResourceManager.GetString("IS_LIKE", resourceCulture);
            }
        }
        
        public static string IS_NOT {
            get {
                return ResourceManager.GetString("IS_NOT", resourceCulture);
            }
        }
        
        public static string IS_NOT_EMPTY {
            get {
                return ResourceManager.GetString("IS_NOT_EMPTY", resourceCulture);
            }
        }
        
        public static string ISSUED_BY_NAME {
            get {
                return ResourceManager.GetString("ISSUED_BY_NAME", resourceCulture);
            }
        }
        
        public static string ISSUES {
            get {
                return ResourceManager.GetString("ISSUES", resourceCulture);
            }
        }
        
        public static string ITEM {
            get {
                return ResourceManager.GetString("ITEM", resourceCulture);
            }
        }
        
        public static string ITEM_ALREADY_EXISTS {
            get {
                return ResourceManager.GetString("ITEM_ALREADY_EXISTS", resourceCulture);
            }
        }
        
        public static string ITEM_AND_N_MORE {
            get {
                return ResourceManager.GetString("ITEM_AND_N_MORE", resourceCulture);
            }
        }
        
        public static string ITEMS {
            get {
                return ResourceManager.GetString("ITEMS", resourceCulture);
            }
        }
        
        public static string ITEMS_ARE_SHARED {
            get {
                return ResourceManager.GetString("ITEMS_ARE_SHARED", resourceCulture);
            }
        }
        
        public static string JOIN_CODE {
            get {
                return ResourceManager.GetString("JOIN_CODE", resourceCulture);
            }
        }
        
        public static string JOIN_GROUP {
            get {
                return ResourceManager.GetString("JOIN_GROUP", resourceCulture);
            }
        }
        
        public static string JOINED_GROUP {
            get {
                return ResourceManager.GetString("JOINED_GROUP", resourceCulture);
            }
        }
        
        public static string KEEP {
            get {
                return ResourceManager.GetString("KEEP", resourceCulture);
            }
        }
        
        public static string KEY_MUST_BE_UNIQUE {
            get {
                return ResourceManager.GetString("KEY_MUST_BE_UNIQUE", resourceCulture);
            }
        }
        
        public static string KIND {
            get {
                return ResourceManager.GetString("KIND", resourceCulture);
            }
        }
        
        public static string LAST_30_DAYS {
            get {
                return ResourceManager.GetString("LAST_30_DAYS", resourceCulture);
            }
        }
        
        public static string LAST_7_DAYS {
            get {
                return ResourceManager.GetString("LAST_7_DAYS", resourceCulture);
            }
        }
        
        public static string LAST_ACCESSED {
            get {
                return ResourceManager.GetString("LAST_ACCESSED", resourceCulture);
            }
        }
        
        public static string LAST_MONTH {
            get {
                return ResourceManager.GetString("LAST_MONTH", resourceCulture);
            }
        }
        
        public static string LAST_UPDATED_DATE {
            get {
                return ResourceManager.GetString("LAST_UPDATED_DATE", resourceCulture);
            }
        }
        
        public static string LAST_USED {
            get {
                return ResourceManager.GetString("LAST_USED", resourceCulture);
            }
        }
        
        public static string LAST_WEEK {
            get {
                return ResourceManager.GetString("LAST_WEEK", resourceCulture);
            }
        }
        
        public static string LAST_YEAR {
            get {
                return ResourceManager.GetString("LAST_YEAR", resourceCulture);
            }
        }
        
        public static string LESS_THAN_A_MINUTE_AGO {
            get {
                return ResourceManager.GetString("LESS_THAN_A_MINUTE_AGO", resourceCulture);
            }
        }
        
        public static string LIGHT {
            get {
                return ResourceManager.GetString("LIGHT", resourceCulture);
            }
        }
        
        public static string LIKELY_FILE_TYPE {
            get {
                return ResourceManager.GetString("LIKELY_FILE_TYPE", resourceCulture);
            }
        }
        
        public static string LINK_ACCOUNT {
            get {
                return ResourceManager.GetString("LINK_ACCOUNT", resourceCulture);
            }
        }
        
        public static string LINK_NO_LONGER_AVAILABLE {
            get {
                return ResourceManager.GetString("LINK_NO_LONGER_AVAILABLE", resourceCulture);
            }
        }
        
        public static string LINK_WAS_DOWNLOADED_EXPIRED {
            get {
                return ResourceManager.GetString("LINK_WAS_DOWNLOADED_EXPIRED", resourceCulture);
            }
        }
        
        public static string LINK_WILL_EXPIRE_ON_DATE {
            get {
                return ResourceManager.GetString("LINK_WILL_EXPIRE_ON_DATE", resourceCulture);
            }
        }
        
        public static string LINK_WILL_EXPIRE_ON_DOWNLOAD {
            get {
                return ResourceManager.GetString("LINK_WILL_EXPIRE_ON_DOWNLOAD", resourceCulture);
            }
        }
        
        public static string LINKED_NAME_ACCOUNT {
            get {
                return ResourceManager.GetString("LINKED_NAME_ACCOUNT", resourceCulture);
            }
        }
        
        public static string LIST {
            get {
                return ResourceManager.GetString("LIST", resourceCulture);
            }
        }
        
        public static string LIST_VIEW {
            get {
                return ResourceManager.GetString("LIST_VIEW", resourceCulture);
            }
        }
        
        public static string LISTEN {
            get {
                return ResourceManager.GetString("LISTEN", resourceCulture);
            }
        }
        
        public static string LOADING {
            get {
                return ResourceManager.GetString("LOADING", resourceCulture);
            }
        }
        
        public static string LOADING_EXTERNAL_PREVIEW {
            get {
                return ResourceManager.GetString("LOADING_EXTERNAL_PREVIEW", resourceCulture);
            }
        }
        
        public static string LOADING_MY_FILES {
            get {
                return ResourceManager.GetString("LOADING_MY_FILES", resourceCulture);
            }
        }
        
        public static string LOCAL {
            get {
                return ResourceManager.GetString("LOCAL", resourceCulture);
            }
        }
        
        public static string LOCAL_FILES {
            get {
                return ResourceManager.GetString("LOCAL_FILES", resourceCulture);
            }
        }
        
        public static string LOCK {
            get {
                return ResourceManager.GetString("LOCK", resourceCulture);
            }
        }
        
        public static string LOCK_ON_WAKE {
            get {
                return ResourceManager.GetString("LOCK_ON_WAKE", resourceCulture);
            }
        }
        
        public static string MAKE_AVAILABLE_OFFLINE {
            get {
                return ResourceManager.GetString("MAKE_AVAILABLE_OFFLINE", resourceCulture);
            }
        }
        
        public static string MAKE_AVAILABLE_PUBLICLY {
            get {
                return ResourceManager.GetString("MAKE_AVAILABLE_PUBLICLY", resourceCulture);
            }
        }
        
        public static string MANAGE {
            get {
                return ResourceManager.GetString("MANAGE", resourceCulture);
            }
        }
        
        public static string MANUAL {
            get {
                return ResourceManager.GetString("MANUAL", resourceCulture);
            }
        }
        
        public static string MASH_IT {
            get {
                return ResourceManager.GetString("MASH_IT", resourceCulture);
            }
        }
        
        public static string ME {
            get {
                return ResourceManager.GetString("ME", resourceCulture);
            }
        }
        
        public static string MEDIA_FILE {
            get {
                return ResourceManager.GetString("MEDIA_FILE", resourceCulture);
            }
        }
        
        public static string MEDIA_TYPES {
            get {
                return ResourceManager.GetString("MEDIA_TYPES", resourceCulture);
            }
        }
        
        public static string MEMBERS {
            get {
                return ResourceManager.GetString("MEMBERS", resourceCulture);
            }
        }
        
        public static string MESSAGE_ACCOUNT_RECOVERY {
            get {
                return ResourceManager.GetString("MESSAGE_ACCOUNT_RECOVERY", resourceCulture);
            }
        }
        
        public static string MESSAGE_ADD_ACCOUNT {
            get {
                return ResourceManager.GetString("MESSAGE_ADD_ACCOUNT", resourceCulture);
            }
        }
        
        public static string MESSAGE_ADDITIONAL_ACCOUNT {
            get {
                return ResourceManager.GetString("MESSAGE_ADDITIONAL_ACCOUNT", resourceCulture);
            }
        }
        
        public static string MESSAGE_ALLOW_FEATURE_IN_SETTINGS {
            get {
                return ResourceManager.GetString("MESSAGE_ALLOW_FEATURE_IN_SETTINGS", resourceCulture);
            }
        }
        
        public static string MESSAGE_ALLOW_OFFICE_ASSIST_OPEN {
            get {
                return ResourceManager.GetString("MESSAGE_ALLOW_OFFICE_ASSIST_OPEN", resourceCulture);
            }
        }
        
        public static string MESSAGE_ALLOW_OFFICE_ASSIST_OPEN_NOTIFICATION {
            get {
                return ResourceManager.GetString("MESSAGE_ALLOW_OFFICE_ASSIST_OPEN_NOTIFICATION", resourceCulture);
            }
        }
        
        public static string MESSAGE_ALREADY_IMPORTING {
            get {
                return ResourceManager.GetString("MESSAGE_ALREADY_IMPORTING", resourceCulture);
            }
        }
        
        public static string MESSAGE_APPROVE_FUSE {
            get {
                return ResourceManager.GetString("MESSAGE_APPROVE_FUSE", resourceCulture);
            }
        }
        
        public static string MESSAGE_ARE_YOU_SURE_CONTINUE {
            get {
                return ResourceManager.GetString("MESSAGE_ARE_YOU_SURE_CONTINUE", resourceCulture);
            }
        }
        
        public static string MESSAGE_BAD_LOCATION {
            get {
                return ResourceManager.GetString("MESSAGE_BAD_LOCATION", resourceCulture);
            }
        }
        
        public static string MESSAGE_BOOKMARK_IS_AVAILABLE_OFFLINE {
            get {
                return ResourceManager.GetString("MESSAGE_BOOKMARK_IS_AVAILABLE_OFFLINE", resourceCulture);
            }
        }
        
        public static string MESSAGE_CERT_FAILURE_SERVER {
            get {
                return ResourceManager.GetString("MESSAGE_CERT_FAILURE_SERVER", resourceCulture);
            }
        }
        
        public static string MESSAGE_CHANGE_ACCOUNT {
            get {
                return ResourceManager.GetString("MESSAGE_CHANGE_ACCOUNT", resourceCulture);
            }
        }
        
        public static string MESSAGE_CHECK_FAILED {
            get {
                return ResourceManager.GetString("MESSAGE_CHECK_FAILED", resourceCulture);
            }
        }
        
        public static string MESSAGE_CHECK_FILE_OUT {
            get {
                return ResourceManager.GetString("MESSAGE_CHECK_FILE_OUT", resourceCulture);
            }
        }
        
        public static string MESSAGE_CHECKOUT_NOT_FOUND {
            get {
                return ResourceManager.GetString("MESSAGE_CHECKOUT_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string MESSAGE_CLOSE_TO_SAVE {
            get {
                return ResourceManager.GetString("MESSAGE_CLOSE_TO_SAVE", resourceCulture);
            }
        }
        
        public static string MESSAGE_COMPLEX_PASSCODE_INSTRUCTIONS {
            get {
                return ResourceManager.GetString("MESSAGE_COMPLEX_PASSCODE_INSTRUCTIONS", resourceCulture);
            }
        }
        
        public static string MESSAGE_COMPLEX_PASSCODE_REQUIRED {
            get {
                return ResourceManager.GetString("MESSAGE_COMPLEX_PASSCODE_REQUIRED", resourceCulture);
            }
        }
        
        public static string MESSAGE_CONFIRM_ADD_EXTERNAL_USER {
            get {
                return ResourceManager.GetString("MESSAGE_CONFIRM_ADD_EXTERNAL_USER", resourceCulture);
            }
        }
        
        public static string MESSAGE_CONTACT_SYS_ADMIN {
            get {
                return ResourceManager.GetString("MESSAGE_CONTACT_SYS_ADMIN", resourceCulture);
            }
        }
        
        public static string MESSAGE_CONTAINS_LINK {
            get {
                return ResourceManager.GetString("MESSAGE_CONTAINS_LINK", resourceCulture);
            }
        }
        
        public static string MESSAGE_CONTAINS_LINKS {
            get {
                return ResourceManager.GetString("MESSAGE_CONTAINS_LINKS", resourceCulture);
            }
        }
        
        public static string MESSAGE_CONTINUE_WORKING {
            get {
                return ResourceManager.GetString("MESSAGE_CONTINUE_WORKING", resourceCulture);
            }
        }
        
        public static string MESSAGE_COPY_OR_OVERWRITE {
            get {
                return ResourceManager.GetString("MESSAGE_COPY_OR_OVERWRITE", resourceCulture);
            }
        }
        
        public static string MESSAGE_COPYRIGHT_YEAR {
            get {
                return ResourceManager.GetString("MESSAGE_COPYRIGHT_YEAR", resourceCulture);
            }
        }
        
        public static string MESSAGE_DEADLINE_PASSED {
            get {
                return ResourceManager.GetString("MESSAGE_DEADLINE_PASSED", resourceCulture);
            }
        }
        
        public static string MESSAGE_DEADLINE_PASSED_NO_ACCESS {
            get {
                return ResourceManager.GetString("MESSAGE_DEADLINE_PASSED_NO_ACCESS", resourceCulture);
            }
        }
        
        public static string MESSAGE_DEAL_WITH_ISSUES {
            get {
                return ResourceManager.GetString("MESSAGE_DEAL_WITH_ISSUES", resourceCulture);
            }
        }
        
        public static string MESSAGE_DELETE_MULTIPLE_FILES {
            get {
                return ResourceManager.GetString("MESSAGE_DELETE_MULTIPLE_FILES", resourceCulture);
            }
        }
        
        public static string MESSAGE_DELETE_OFFLINE_FILES {
            get {
                return ResourceManager.GetString("MESSAGE_DELETE_OFFLINE_FILES", resourceCulture);
            }
        }
        
        public static string MESSAGE_DELETE_SINGLE_FILE {
            get {
                return ResourceManager.GetString("MESSAGE_DELETE_SINGLE_FILE", resourceCulture);
            }
        }
        
        public static string MESSAGE_DEVICE_NO_APP {
            get {
                return ResourceManager.GetString("MESSAGE_DEVICE_NO_APP", resourceCulture);
            }
        }
        
        public static string MESSAGE_DEVICE_NOT_APPROVED {
            get {
                return ResourceManager.GetString("MESSAGE_DEVICE_NOT_APPROVED", resourceCulture);
            }
        }
        
        public static string MESSAGE_DOWNLOADING_FROM_ICLOUD {
            get {
                return ResourceManager.GetString("MESSAGE_DOWNLOADING_FROM_ICLOUD", resourceCulture);
            }
        }
        
        public static string MESSAGE_DRIVE_DISCONNECT {
            get {
                return ResourceManager.GetString("MESSAGE_DRIVE_DISCONNECT", resourceCulture);
            }
        }
        
        public static string MESSAGE_EDIT_ACCOUNT {
            get {
                return ResourceManager.GetString("MESSAGE_EDIT_ACCOUNT", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENABLE_FDA {
            get {
                return ResourceManager.GetString("MESSAGE_ENABLE_FDA", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENTER_EMAIL_ADDRESS {
            get {
                return ResourceManager.GetString("MESSAGE_ENTER_EMAIL_ADDRESS", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENTER_OTP {
            get {
                return ResourceManager.GetString("MESSAGE_ENTER_OTP", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENTER_PHONE_NUMBER {
            get {
                return ResourceManager.GetString("MESSAGE_ENTER_PHONE_NUMBER", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENTER_SECRET {
            get {
                return ResourceManager.GetString("MESSAGE_ENTER_SECRET", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENTER_SESSION_CODE {
            get {
                return ResourceManager.GetString("MESSAGE_ENTER_SESSION_CODE", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENTER_VERIFICATION_CODE_EMAIL {
            get {
                return ResourceManager.GetString("MESSAGE_ENTER_VERIFICATION_CODE_EMAIL", resourceCulture);
            }
        }
        
        public static string MESSAGE_ENTER_VERIFICATION_CODE_PHONE_NUMBER {
            get {
                return ResourceManager.GetString("MESSAGE_ENTER_VERIFICATION_CODE_PHONE_NUMBER", resourceCulture);
            }
        }
        
        public static string MESSAGE_EULA {
            get {
                return ResourceManager.GetString("MESSAGE_EULA", resourceCulture);
            }
        }
        
        public static string MESSAGE_EXCESSIVE_DOWNLOADS {
            get {
                return ResourceManager.GetString("MESSAGE_EXCESSIVE_DOWNLOADS", resourceCulture);
            }
        }
        
        public static string MESSAGE_FAILED_UPLOADS {
            get {
                return ResourceManager.GetString("MESSAGE_FAILED_UPLOADS", resourceCulture);
            }
        }
        
        public static string MESSAGE_FAILED_UPLOADS_OTHER_APPS {
            get {
                return ResourceManager.GetString("MESSAGE_FAILED_UPLOADS_OTHER_APPS", resourceCulture);
            }
        }
        
        public static string MESSAGE_FEATURE_NOT_SUPPORTED_SHARED_MODE {
            get {
                return ResourceManager.GetString("MESSAGE_FEATURE_NOT_SUPPORTED_SHARED_MODE", resourceCulture);
            }
        }
        
        public static string MESSAGE_FEATURE_REQUIRES_UPDATE {
            get {
                return ResourceManager.GetString("MESSAGE_FEATURE_REQUIRES_UPDATE", resourceCulture);
            }
        }
        
        public static string MESSAGE_FIELDS_LIST_UPDATED {
            get {
                return ResourceManager.GetString("MESSAGE_FIELDS_LIST_UPDATED", resourceCulture);
            }
        }
        
        public static string MESSAGE_FILE_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("MESSAGE_FILE_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        public static string MESSAGE_FILEOPS_IN_PROGRESS {
            get {
                return ResourceManager.GetString("MESSAGE_FILEOPS_IN_PROGRESS", resourceCulture);
            }
        }
        
        public static string MESSAGE_FINDER_EXTENSION_DISABLED {
            get {
                return ResourceManager.GetString("MESSAGE_FINDER_EXTENSION_DISABLED", resourceCulture);
            }
        }
        
        public static string MESSAGE_FLATTEN_ANNOTATIONS {
            get {
                return ResourceManager.GetString("MESSAGE_FLATTEN_ANNOTATIONS", resourceCulture);
            }
        }
        
        public static string MESSAGE_FOLDER_IS_FOR_UPLOADS {
            get {
                return ResourceManager.GetString("MESSAGE_FOLDER_IS_FOR_UPLOADS", resourceCulture);
            }
        }
        
        public static string MESSAGE_FORCED_RESTART_BY_SERVER {
            get {
                return ResourceManager.GetString("MESSAGE_FORCED_RESTART_BY_SERVER", resourceCulture);
            }
        }
        
        public static string MESSAGE_FUSE_INSTALL {
            get {
                return ResourceManager.GetString("MESSAGE_FUSE_INSTALL", resourceCulture);
            }
        }
    }
}
