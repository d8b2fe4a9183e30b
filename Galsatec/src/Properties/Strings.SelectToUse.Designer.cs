namespace Galsatec.Properties {
    public partial class Strings {

        public static string SELECT_INDEX {
            get {
                return ResourceManager.GetString("SELECT_INDEX", resourceCulture);
            }
        }

        public static string SELECT_MAX_CACHE_SIZE {
            get {
                return ResourceManager.GetString("SELECT_MAX_CACHE_SIZE", resourceCulture);
            }
        }

        public static string SELECT_NONE {
            get {
                return ResourceManager.GetString("SELECT_NONE", resourceCulture);
            }
        }

        public static string SELECT_ONE_OR_MORE_FILES {
            get {
                return ResourceManager.GetString("SELECT_ONE_OR_MORE_FILES", resourceCulture);
            }
        }

        public static string SELECTED_N_ITEMS {
            get {
                return ResourceManager.GetString("SELECTED_N_ITEMS", resourceCulture);
            }
        }

        public static string SELECTING {
            get {
                return ResourceManager.GetString("SELECTING", resourceCulture);
            }
        }

        public static string SERVER_CERTIFICATE_IS_NOT_TRUSTED {
            get {
                return ResourceManager.GetString("SERVER_CERTIFICATE_IS_NOT_TRUSTED", resourceCulture);
            }
        }

        public static string SERVER_CERTIFICATE_IS_TRUSTED {
            get {
                return ResourceManager.GetString("SERVER_CERTIFICATE_IS_TRUSTED", resourceCulture);
            }
        }

        public static string SERVER_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("SERVER_NOT_SUPPORTED", resourceCulture);
            }
        }

        public static string SERVICES {
            get {
                return ResourceManager.GetString("SERVICES", resourceCulture);
            }
        }

        public static string SET_AS_DEFAULT {
            get {
                return ResourceManager.GetString("SET_AS_DEFAULT", resourceCulture);
            }
        }

        public static string SET_DEADLINE_DATE {
            get {
                return ResourceManager.GetString("SET_DEADLINE_DATE", resourceCulture);
            }
        }

        public static string SET_FINAL_DEADLINE {
            get {
                return ResourceManager.GetString("SET_FINAL_DEADLINE", resourceCulture);
            }
        }

        public static string SET_HARD_DEADLINE {
            get {
                return ResourceManager.GetString("SET_HARD_DEADLINE", resourceCulture);
            }
        }

        public static string SET_PASSCODE {
            get {
                return ResourceManager.GetString("SET_PASSCODE", resourceCulture);
            }
        }

        public static string SET_SHARED_TIMEOUT {
            get {
                return ResourceManager.GetString("SET_SHARED_TIMEOUT", resourceCulture);
            }
        }

        public static string SET_SOFT_DEADLINE {
            get {
                return ResourceManager.GetString("SET_SOFT_DEADLINE", resourceCulture);
            }
        }

        public static string SET_WEB_CLIENT {
            get {
                return ResourceManager.GetString("SET_WEB_CLIENT", resourceCulture);
            }
        }

        public static string SETTINGS {
            get {
                return ResourceManager.GetString("SETTINGS", resourceCulture);
            }
        }

        public static string SETUP_COMPLETE_HEADER {
            get {
                return ResourceManager.GetString("SETUP_COMPLETE_HEADER", resourceCulture);
            }
        }

        public static string SETUP_COMPLETE_MESSAGE {
            get {
                return ResourceManager.GetString("SETUP_COMPLETE_MESSAGE", resourceCulture);
            }
        }

        public static string SETUP_COMPLETE_TITLE {
            get {
                return ResourceManager.GetString("SETUP_COMPLETE_TITLE", resourceCulture);
            }
        }

        public static string SHARE {
            get {
                return ResourceManager.GetString("SHARE", resourceCulture);
            }
        }

        public static string SHARE_NAME_WITH {
            get {
                return ResourceManager.GetString("SHARE_NAME_WITH", resourceCulture);
            }
        }

        public static string SHARE_SILENTLY {
            get {
                return ResourceManager.GetString("SHARE_SILENTLY", resourceCulture);
            }
        }

        public static string SHARE_WITH {
            get {
                return ResourceManager.GetString("SHARE_WITH", resourceCulture);
            }
        }

        public static string SHARED {
            get {
                return ResourceManager.GetString("SHARED", resourceCulture);
            }
        }

        public static string SHARED_BY {
            get {
                return ResourceManager.GetString("SHARED_BY", resourceCulture);
            }
        }

        public static string SHARED_BY_ME {
            get {
                return ResourceManager.GetString("SHARED_BY_ME", resourceCulture);
            }
        }

        public static string SHARED_FILE {
            get {
                return ResourceManager.GetString("SHARED_FILE", resourceCulture);
            }
        }

        public static string SHARED_FOLDER {
            get {
                return ResourceManager.GetString("SHARED_FOLDER", resourceCulture);
            }
        }

        public static string SHARED_ITEMS {
            get {
                return ResourceManager.GetString("SHARED_ITEMS", resourceCulture);
            }
        }

        public static string SHARED_NAME {
            get {
                return ResourceManager.GetString("SHARED_NAME", resourceCulture);
            }
        }

        public static string SHARED_NAME_WITH_YOU {
            get {
                return ResourceManager.GetString("SHARED_NAME_WITH_YOU", resourceCulture);
            }
        }

        public static string SHARED_ON {
            get {
                return ResourceManager.GetString("SHARED_ON", resourceCulture);
            }
        }

        public static string SHARED_ON_DATE {
            get {
                return ResourceManager.GetString("SHARED_ON_DATE", resourceCulture);
            }
        }

        public static string SHARED_ON_DATE_BY_NAME {
            get {
                return ResourceManager.GetString("SHARED_ON_DATE_BY_NAME", resourceCulture);
            }
        }

        public static string SHARED_WITH_ME {
            get {
                return ResourceManager.GetString("SHARED_WITH_ME", resourceCulture);
            }
        }

        public static string SHARED_WITH_NAME {
            get {
                return ResourceManager.GetString("SHARED_WITH_NAME", resourceCulture);
            }
        }

        public static string SHARES {
            get {
                return ResourceManager.GetString("SHARES", resourceCulture);
            }
        }

        public static string SHARING {
            get {
                return ResourceManager.GetString("SHARING", resourceCulture);
            }
        }

        public static string SHOW_ALL {
            get {
                return ResourceManager.GetString("SHOW_ALL", resourceCulture);
            }
        }

        public static string SHOW_AS_GRID {
            get {
                return ResourceManager.GetString("SHOW_AS_GRID", resourceCulture);
            }
        }

        public static string SHOW_AS_LIST {
            get {
                return ResourceManager.GetString("SHOW_AS_LIST", resourceCulture);
            }
        }

        public static string SHOW_CONTENTS {
            get {
                return ResourceManager.GetString("SHOW_CONTENTS", resourceCulture);
            }
        }

        public static string SHOW_CUSTOM_ICONS_IN_MY_FILES {
            get {
                return ResourceManager.GetString("SHOW_CUSTOM_ICONS_IN_MY_FILES", resourceCulture);
            }
        }

        public static string SHOW_FOR_EXTERNAL_USERS {
            get {
                return ResourceManager.GetString("SHOW_FOR_EXTERNAL_USERS", resourceCulture);
            }
        }

        public static string SHOW_IN_DELEGATES_SHARED_WITH_ME {
            get {
                return ResourceManager.GetString("SHOW_IN_DELEGATES_SHARED_WITH_ME", resourceCulture);
            }
        }

        public static string SHOW_IN_FINDER_SIDEBAR {
            get {
                return ResourceManager.GetString("SHOW_IN_FINDER_SIDEBAR", resourceCulture);
            }
        }

        public static string SHOW_IN_NEW_TAB {
            get {
                return ResourceManager.GetString("SHOW_IN_NEW_TAB", resourceCulture);
            }
        }

        public static string SHOW_ITEM {
            get {
                return ResourceManager.GetString("SHOW_ITEM", resourceCulture);
            }
        }

        public static string SHOW_LESS {
            get {
                return ResourceManager.GetString("SHOW_LESS", resourceCulture);
            }
        }

        public static string SHOW_LOCAL {
            get {
                return ResourceManager.GetString("SHOW_LOCAL", resourceCulture);
            }
        }

        public static string SHOW_MORE_COUNT {
            get {
                return ResourceManager.GetString("SHOW_MORE_COUNT", resourceCulture);
            }
        }

        public static string SHOW_WINDOWS_SHORTCUTS {
            get {
                return ResourceManager.GetString("SHOW_WINDOWS_SHORTCUTS", resourceCulture);
            }
        }

        public static string SIGN {
            get {
                return ResourceManager.GetString("SIGN", resourceCulture);
            }
        }

        public static string SIGN_IN {
            get {
                return ResourceManager.GetString("SIGN_IN", resourceCulture);
            }
        }

        public static string SIGN_IN_AUTOMATICALLY {
            get {
                return ResourceManager.GetString("SIGN_IN_AUTOMATICALLY", resourceCulture);
            }
        }

        public static string SIGN_IN_HERE {
            get {
                return ResourceManager.GetString("SIGN_IN_HERE", resourceCulture);
            }
        }

        public static string SIGN_IN_ON_ANOTHER_DEVICE {
            get {
                return ResourceManager.GetString("SIGN_IN_ON_ANOTHER_DEVICE", resourceCulture);
            }
        }

        public static string SIGN_IN_REQUIRED {
            get {
                return ResourceManager.GetString("SIGN_IN_REQUIRED", resourceCulture);
            }
        }

        public static string SIGN_IN_WITH_A_SECURITY_KEY {
            get {
                return ResourceManager.GetString("SIGN_IN_WITH_A_SECURITY_KEY", resourceCulture);
            }
        }

        public static string SIGN_IN_WITH_MICROSOFT {
            get {
                return ResourceManager.GetString("SIGN_IN_WITH_MICROSOFT", resourceCulture);
            }
        }

        public static string SIGN_IN_WITH_SSO {
            get {
                return ResourceManager.GetString("SIGN_IN_WITH_SSO", resourceCulture);
            }
        }

        public static string SIGN_OUT {
            get {
                return ResourceManager.GetString("SIGN_OUT", resourceCulture);
            }
        }

        public static string SIGN_OUT_AFTER_INACTIVITY {
            get {
                return ResourceManager.GetString("SIGN_OUT_AFTER_INACTIVITY", resourceCulture);
            }
        }

        public static string SIGN_OUT_IN_PROGRESS {
            get {
                return ResourceManager.GetString("SIGN_OUT_IN_PROGRESS", resourceCulture);
            }
        }

        public static string SIGN_OUT_ON_EXIT {
            get {
                return ResourceManager.GetString("SIGN_OUT_ON_EXIT", resourceCulture);
            }
        }

        public static string SIGNED_OUT {
            get {
                return ResourceManager.GetString("SIGNED_OUT", resourceCulture);
            }
        }

        public static string SIGNING_IN {
            get {
                return ResourceManager.GetString("SIGNING_IN", resourceCulture);
            }
        }

        public static string SIGNING_IN_FAILED {
            get {
                return ResourceManager.GetString("SIGNING_IN_FAILED", resourceCulture);
            }
        }

        public static string SIGNING_IN_TO {
            get {
                return ResourceManager.GetString("SIGNING_IN_TO", resourceCulture);
            }
        }

        public static string SINGLE_VALUE {
            get {
                return ResourceManager.GetString("SINGLE_VALUE", resourceCulture);
            }
        }

        public static string SIX_DIGIT_CODE {
            get {
                return ResourceManager.GetString("SIX_DIGIT_CODE", resourceCulture);
            }
        }

        public static string SIZE {
            get {
                return ResourceManager.GetString("SIZE", resourceCulture);
            }
        }

        public static string SKIP {
            get {
                return ResourceManager.GetString("SKIP", resourceCulture);
            }
        }

        public static string SKIP_THIS_VERSION {
            get {
                return ResourceManager.GetString("SKIP_THIS_VERSION", resourceCulture);
            }
        }

        public static string SLOW_CONNECTION_DETECTED {
            get {
                return ResourceManager.GetString("SLOW_CONNECTION_DETECTED", resourceCulture);
            }
        }

        public static string SOFT_DEADLINE {
            get {
                return ResourceManager.GetString("SOFT_DEADLINE", resourceCulture);
            }
        }

        public static string SORRY_CANT_IMPORT {
            get {
                return ResourceManager.GetString("SORRY_CANT_IMPORT", resourceCulture);
            }
        }

        public static string SORT_BY {
            get {
                return ResourceManager.GetString("SORT_BY", resourceCulture);
            }
        }

        public static string SORT_BY_CATEGORY {
            get {
                return ResourceManager.GetString("SORT_BY_CATEGORY", resourceCulture);
            }
        }

        public static string SORT_BY_DATE {
            get {
                return ResourceManager.GetString("SORT_BY_DATE", resourceCulture);
            }
        }

        public static string SORT_BY_NAME {
            get {
                return ResourceManager.GetString("SORT_BY_NAME", resourceCulture);
            }
        }

        public static string SORT_BY_PLACEHOLDER {
            get {
                return ResourceManager.GetString("SORT_BY_PLACEHOLDER", resourceCulture);
            }
        }

        public static string SORT_BY_RELEVANCE {
            get {
                return ResourceManager.GetString("SORT_BY_RELEVANCE", resourceCulture);
            }
        }

        public static string SORT_FOLDERS_AND_FILES {
            get {
                return ResourceManager.GetString("SORT_FOLDERS_AND_FILES", resourceCulture);
            }
        }

        public static string SPEECH_RECOGNITION {
            get {
                return ResourceManager.GetString("SPEECH_RECOGNITION", resourceCulture);
            }
        }

        public static string SPREADSHEET {
            get {
                return ResourceManager.GetString("SPREADSHEET", resourceCulture);
            }
        }

        public static string SSO_AUTO_SIGN_IN {
            get {
                return ResourceManager.GetString("SSO_AUTO_SIGN_IN", resourceCulture);
            }
        }

        public static string SSO_UNAVAILABLE {
            get {
                return ResourceManager.GetString("SSO_UNAVAILABLE", resourceCulture);
            }
        }

        public static string SSO_USE_SINGLE_SIGN_ON {
            get {
                return ResourceManager.GetString("SSO_USE_SINGLE_SIGN_ON", resourceCulture);
            }
        }

        public static string STAMP_OR_IMAGE {
            get {
                return ResourceManager.GetString("STAMP_OR_IMAGE", resourceCulture);
            }
        }

        public static string START_AT_LOGIN {
            get {
                return ResourceManager.GetString("START_AT_LOGIN", resourceCulture);
            }
        }

        public static string STARTING_GALSATEC {
            get {
                return ResourceManager.GetString("STARTING_GALSATEC", resourceCulture);
            }
        }

        public static string STARTS_WITH {
            get {
                return ResourceManager.GetString("STARTS_WITH", resourceCulture);
            }
        }

        public static string STATUS {
            get {
                return ResourceManager.GetString("STATUS", resourceCulture);
            }
        }

        public static string STOP {
            get {
                return ResourceManager.GetString("STOP", resourceCulture);
            }
        }

        public static string STOP_SHARING {
            get {
                return ResourceManager.GetString("STOP_SHARING", resourceCulture);
            }
        }

        public static string STOPPED_SHARING {
            get {
                return ResourceManager.GetString("STOPPED_SHARING", resourceCulture);
            }
        }

        public static string STREAM {
            get {
                return ResourceManager.GetString("STREAM", resourceCulture);
            }
        }

        public static string STRING {
            get {
                return ResourceManager.GetString("STRING", resourceCulture);
            }
        }

        public static string SUBMIT {
            get {
                return ResourceManager.GetString("SUBMIT", resourceCulture);
            }
        }

        public static string SUBMIT_FILE {
            get {
                return ResourceManager.GetString("SUBMIT_FILE", resourceCulture);
            }
        }

        public static string SUBMITTED_FILE {
            get {
                return ResourceManager.GetString("SUBMITTED_FILE", resourceCulture);
            }
        }

        public static string SUBMITTED_FILE_TO_FOLDER {
            get {
                return ResourceManager.GetString("SUBMITTED_FILE_TO_FOLDER", resourceCulture);
            }
        }

        public static string SUCCESS {
            get {
                return ResourceManager.GetString("SUCCESS", resourceCulture);
            }
        }

        public static string SUPPORT_BUNDLE_ERROR {
            get {
                return ResourceManager.GetString("SUPPORT_BUNDLE_ERROR", resourceCulture);
            }
        }

        public static string SUPPORT_BUNDLE_FILES {
            get {
                return ResourceManager.GetString("SUPPORT_BUNDLE_FILES", resourceCulture);
            }
        }

        public static string SUPPORT_BUNDLE_SUCCESS {
            get {
                return ResourceManager.GetString("SUPPORT_BUNDLE_SUCCESS", resourceCulture);
            }
        }

        public static string SUPPRESS_MESSAGE {
            get {
                return ResourceManager.GetString("SUPPRESS_MESSAGE", resourceCulture);
            }
        }

        public static string SUPPRESS_MESSAGE_FOR_THIS_APP {
            get {
                return ResourceManager.GetString("SUPPRESS_MESSAGE_FOR_THIS_APP", resourceCulture);
            }
        }

        public static string SYNC_UPLOAD_PERCENT {
            get {
                return ResourceManager.GetString("SYNC_UPLOAD_PERCENT", resourceCulture);
            }
        }

        public static string SYNCHRONISE_UPLOADS_STATUS {
            get {
                return ResourceManager.GetString("SYNCHRONISE_UPLOADS_STATUS", resourceCulture);
            }
        }

        public static string SYNCHRONISING_GALSATEC {
            get {
                return ResourceManager.GetString("SYNCHRONISING_GALSATEC", resourceCulture);
            }
        }

        public static string SYNCHRONISING_UPLOADS {
            get {
                return ResourceManager.GetString("SYNCHRONISING_UPLOADS", resourceCulture);
            }
        }

        public static string SYSTEM_SHUTDOWN_CONFIRMATION {
            get {
                return ResourceManager.GetString("SYSTEM_SHUTDOWN_CONFIRMATION", resourceCulture);
            }
        }

        public static string SYSTEM_SHUTDOWN_TITLE {
            get {
                return ResourceManager.GetString("SYSTEM_SHUTDOWN_TITLE", resourceCulture);
            }
        }

        public static string SYSTEM_SHUTDOWN_WARNING {
            get {
                return ResourceManager.GetString("SYSTEM_SHUTDOWN_WARNING", resourceCulture);
            }
        }

        public static string TABLE {
            get {
                return ResourceManager.GetString("TABLE", resourceCulture);
            }
        }

        public static string TAKE_PHOTO_OR_VIDEO {
            get {
                return ResourceManager.GetString("TAKE_PHOTO_OR_VIDEO", resourceCulture);
            }
        }

        public static string TEXT {
            get {
                return ResourceManager.GetString("TEXT", resourceCulture);
            }
        }

        public static string THAT_CODE_DOES_NOT_EXIST {
            get {
                return ResourceManager.GetString("THAT_CODE_DOES_NOT_EXIST", resourceCulture);
            }
        }

        public static string THIS_FOLDER_IS_EMPTY {
            get {
                return ResourceManager.GetString("THIS_FOLDER_IS_EMPTY", resourceCulture);
            }
        }

        public static string THIS_MONTH {
            get {
                return ResourceManager.GetString("THIS_MONTH", resourceCulture);
            }
        }

        public static string THIS_WEEK {
            get {
                return ResourceManager.GetString("THIS_WEEK", resourceCulture);
            }
        }

        public static string THIS_YEAR {
            get {
                return ResourceManager.GetString("THIS_YEAR", resourceCulture);
            }
        }

        public static string THUMBNAILS {
            get {
                return ResourceManager.GetString("THUMBNAILS", resourceCulture);
            }
        }

        public static string TIME_AGO {
            get {
                return ResourceManager.GetString("TIME_AGO", resourceCulture);
            }
        }

        public static string TIME_LESS_THAN_A_MINUTE {
            get {
                return ResourceManager.GetString("TIME_LESS_THAN_A_MINUTE", resourceCulture);
            }
        }

        public static string TODAY {
            get {
                return ResourceManager.GetString("TODAY", resourceCulture);
            }
        }

        public static string TOGGLE_REPLACEMENT_PROMPT {
            get {
                return ResourceManager.GetString("TOGGLE_REPLACEMENT_PROMPT", resourceCulture);
            }
        }

        public static string TOGGLE_SORT_DIRECTION {
            get {
                return ResourceManager.GetString("TOGGLE_SORT_DIRECTION", resourceCulture);
            }
        }

        public static string TOGGLE_VIEW {
            get {
                return ResourceManager.GetString("TOGGLE_VIEW", resourceCulture);
            }
        }

        public static string TOTAL_SPACE_USED {
            get {
                return ResourceManager.GetString("TOTAL_SPACE_USED", resourceCulture);
            }
        }

        public static string TOUCH_ID {
            get {
                return ResourceManager.GetString("TOUCH_ID", resourceCulture);
            }
        }

        public static string TRUST_THIS_DEVICE {
            get {
                return ResourceManager.GetString("TRUST_THIS_DEVICE", resourceCulture);
            }
        }

        public static string TRUSTED_DEVICE {
            get {
                return ResourceManager.GetString("TRUSTED_DEVICE", resourceCulture);
            }
        }

        public static string TURN_APP_PASSCODE_OFF {
            get {
                return ResourceManager.GetString("TURN_APP_PASSCODE_OFF", resourceCulture);
            }
        }

        public static string TURN_APP_PASSCODE_ON {
            get {
                return ResourceManager.GetString("TURN_APP_PASSCODE_ON", resourceCulture);
            }
        }

        public static string TWO_FACTOR_ACTIVE {
            get {
                return ResourceManager.GetString("TWO_FACTOR_ACTIVE", resourceCulture);
            }
        }

        public static string TWO_FACTOR_AUTHENTICATION {
            get {
                return ResourceManager.GetString("TWO_FACTOR_AUTHENTICATION", resourceCulture);
            }
        }

        public static string TWO_FACTOR_DISABLED {
            get {
                return ResourceManager.GetString("TWO_FACTOR_DISABLED", resourceCulture);
            }
        }

        public static string TWO_FACTOR_ENABLED {
            get {
                return ResourceManager.GetString("TWO_FACTOR_ENABLED", resourceCulture);
            }
        }

        public static string TWO_FACTOR_NOT_ACTIVE {
            get {
                return ResourceManager.GetString("TWO_FACTOR_NOT_ACTIVE", resourceCulture);
            }
        }

        public static string TWO_FACTOR_REQUIRED {
            get {
                return ResourceManager.GetString("TWO_FACTOR_REQUIRED", resourceCulture);
            }
        }

        public static string TYPE {
            get {
                return ResourceManager.GetString("TYPE", resourceCulture);
            }
        }

        public static string TYPE_KEY_TO_ACTION {
            get {
                return ResourceManager.GetString("TYPE_KEY_TO_ACTION", resourceCulture);
            }
        }

        public static string UNDO {
            get {
                return ResourceManager.GetString("UNDO", resourceCulture);
            }
        }

        public static string UNDO_REMOVE {
            get {
                return ResourceManager.GetString("UNDO_REMOVE", resourceCulture);
            }
        }

        public static string UNKNOWN {
            get {
                return ResourceManager.GetString("UNKNOWN", resourceCulture);
            }
        }

        public static string UNKNOWN_DEVICE {
            get {
                return ResourceManager.GetString("UNKNOWN_DEVICE", resourceCulture);
            }
        }

        public static string UNLINK {
            get {
                return ResourceManager.GetString("UNLINK", resourceCulture);
            }
        }

        public static string UNLINK_ACCOUNT {
            get {
                return ResourceManager.GetString("UNLINK_ACCOUNT", resourceCulture);
            }
        }

        public static string UNLOCK_ACCOUNT {
            get {
                return ResourceManager.GetString("UNLOCK_ACCOUNT", resourceCulture);
            }
        }

        public static string UNLOCK_GALSATEC {
            get {
                return ResourceManager.GetString("UNLOCK_GALSATEC", resourceCulture);
            }
        }

        public static string UNPIN {
            get {
                return ResourceManager.GetString("UNPIN", resourceCulture);
            }
        }

        public static string UNPINNED {
            get {
                return ResourceManager.GetString("UNPINNED", resourceCulture);
            }
        }

        public static string UPDATE {
            get {
                return ResourceManager.GetString("UPDATE", resourceCulture);
            }
        }

        public static string UPDATE_ALL {
            get {
                return ResourceManager.GetString("UPDATE_ALL", resourceCulture);
            }
        }

        public static string UPDATE_COMPLETE {
            get {
                return ResourceManager.GetString("UPDATE_COMPLETE", resourceCulture);
            }
        }

        public static string UPDATE_FAILED {
            get {
                return ResourceManager.GetString("UPDATE_FAILED", resourceCulture);
            }
        }

        public static string UPDATE_OFFLINE_FILE {
            get {
                return ResourceManager.GetString("UPDATE_OFFLINE_FILE", resourceCulture);
            }
        }

        public static string UPDATE_OFFLINE_FILES {
            get {
                return ResourceManager.GetString("UPDATE_OFFLINE_FILES", resourceCulture);
            }
        }

        public static string UPDATE_PASSWORD {
            get {
                return ResourceManager.GetString("UPDATE_PASSWORD", resourceCulture);
            }
        }

        public static string UPDATE_REQUIRED {
            get {
                return ResourceManager.GetString("UPDATE_REQUIRED", resourceCulture);
            }
        }

        public static string UPDATES {
            get {
                return ResourceManager.GetString("UPDATES", resourceCulture);
            }
        }

        public static string UPDATES_CHECK_AUTOMATICALLY {
            get {
                return ResourceManager.GetString("UPDATES_CHECK_AUTOMATICALLY", resourceCulture);
            }
        }

        public static string UPDATES_CHECK_FOR_UPDATE {
            get {
                return ResourceManager.GetString("UPDATES_CHECK_FOR_UPDATE", resourceCulture);
            }
        }

        public static string UPDATING {
            get {
                return ResourceManager.GetString("UPDATING", resourceCulture);
            }
        }

        public static string UPLOAD {
            get {
                return ResourceManager.GetString("UPLOAD", resourceCulture);
            }
        }

        public static string UPLOAD_A_COPY {
            get {
                return ResourceManager.GetString("UPLOAD_A_COPY", resourceCulture);
            }
        }

        public static string UPLOAD_CANCELLED {
            get {
                return ResourceManager.GetString("UPLOAD_CANCELLED", resourceCulture);
            }
        }

        public static string UPLOAD_COMPLETE {
            get {
                return ResourceManager.GetString("UPLOAD_COMPLETE", resourceCulture);
            }
        }

        public static string UPLOAD_FAILED {
            get {
                return ResourceManager.GetString("UPLOAD_FAILED", resourceCulture);
            }
        }

        public static string UPLOAD_FAILED_MESSAGE {
            get {
                return ResourceManager.GetString("UPLOAD_FAILED_MESSAGE", resourceCulture);
            }
        }

        public static string UPLOAD_FOLDER_BADGE {
            get {
                return ResourceManager.GetString("UPLOAD_FOLDER_BADGE", resourceCulture);
            }
        }

        public static string UPLOAD_FROM_SOURCE {
            get {
                return ResourceManager.GetString("UPLOAD_FROM_SOURCE", resourceCulture);
            }
        }

        public static string UPLOAD_IN_PROGRESS {
            get {
                return ResourceManager.GetString("UPLOAD_IN_PROGRESS", resourceCulture);
            }
        }

        public static string UPLOAD_IN_USE {
            get {
                return ResourceManager.GetString("UPLOAD_IN_USE", resourceCulture);
            }
        }

        public static string UPLOAD_NOTIFICATIONS {
            get {
                return ResourceManager.GetString("UPLOAD_NOTIFICATIONS", resourceCulture);
            }
        }

        public static string UPLOAD_ON_CHANGE {
            get {
                return ResourceManager.GetString("UPLOAD_ON_CHANGE", resourceCulture);
            }
        }

        public static string UPLOAD_PERCENT {
            get {
                return ResourceManager.GetString("UPLOAD_PERCENT", resourceCulture);
            }
        }

        public static string UPLOAD_PREPARING {
            get {
                return ResourceManager.GetString("UPLOAD_PREPARING", resourceCulture);
            }
        }

        public static string UPLOAD_QUEUED {
            get {
                return ResourceManager.GetString("UPLOAD_QUEUED", resourceCulture);
            }
        }

        public static string UPLOAD_QUEUED_PLURAL {
            get {
                return ResourceManager.GetString("UPLOAD_QUEUED_PLURAL", resourceCulture);
            }
        }

        public static string UPLOAD_QUEUED_SINGULAR {
            get {
                return ResourceManager.GetString("UPLOAD_QUEUED_SINGULAR", resourceCulture);
            }
        }

        public static string UPLOADED_FILE {
            get {
                return ResourceManager.GetString("UPLOADED_FILE", resourceCulture);
            }
        }

        public static string UPLOADED_FILE_TO_FOLDER {
            get {
                return ResourceManager.GetString("UPLOADED_FILE_TO_FOLDER", resourceCulture);
            }
        }

        public static string UPLOADED_PROGRESS_OF_TOTAL {
            get {
                return ResourceManager.GetString("UPLOADED_PROGRESS_OF_TOTAL", resourceCulture);
            }
        }

        public static string UPLOADED_TO_FOLDER {
            get {
                return ResourceManager.GetString("UPLOADED_TO_FOLDER", resourceCulture);
            }
        }

        public static string UPLOADED_TO_FOLDER_IN_SHARE {
            get {
                return ResourceManager.GetString("UPLOADED_TO_FOLDER_IN_SHARE", resourceCulture);
            }
        }

        public static string UPLOADING_N_OF_TOTAL {
            get {
                return ResourceManager.GetString("UPLOADING_N_OF_TOTAL", resourceCulture);
            }
        }

        public static string UPLOADS {
            get {
                return ResourceManager.GetString("UPLOADS", resourceCulture);
            }
        }

        public static string UPLOADS_CANCEL_ALL_WARNING {
            get {
                return ResourceManager.GetString("UPLOADS_CANCEL_ALL_WARNING", resourceCulture);
            }
        }

        public static string UPLOADS_COUNT {
            get {
                return ResourceManager.GetString("UPLOADS_COUNT", resourceCulture);
            }
        }

        public static string UPLOADS_FOLDER_DISPLAY_NAME {
            get {
                return ResourceManager.GetString("UPLOADS_FOLDER_DISPLAY_NAME", resourceCulture);
            }
        }

        public static string UPLOADS_NONE_IN_PROGRESS {
            get {
                return ResourceManager.GetString("UPLOADS_NONE_IN_PROGRESS", resourceCulture);
            }
        }

        public static string UPLOADS_NUMBER_OF_WORKERS {
            get {
                return ResourceManager.GetString("UPLOADS_NUMBER_OF_WORKERS", resourceCulture);
            }
        }

        public static string UPLOADS_PENDING_WARNING {
            get {
                return ResourceManager.GetString("UPLOADS_PENDING_WARNING", resourceCulture);
            }
        }

        public static string UPLOADS_SHOW {
            get {
                return ResourceManager.GetString("UPLOADS_SHOW", resourceCulture);
            }
        }

        public static string UPLOADS_TO_SUB_FOLDERS {
            get {
                return ResourceManager.GetString("UPLOADS_TO_SUB_FOLDERS", resourceCulture);
            }
        }

        public static string USE_FINDER_OBSERVER {
            get {
                return ResourceManager.GetString("USE_FINDER_OBSERVER", resourceCulture);
            }
        }

        public static string USE_IN_SEARCH {
            get {
                return ResourceManager.GetString("USE_IN_SEARCH", resourceCulture);
            }
        }

        public static string USE_MOBILE_DATA {
            get {
                return ResourceManager.GetString("USE_MOBILE_DATA", resourceCulture);
            }
        }

        public static string USE_MY_FILES {
            get {
                return ResourceManager.GetString("USE_MY_FILES", resourceCulture);
            }
        }
    }
}
