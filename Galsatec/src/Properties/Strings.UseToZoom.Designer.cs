namespace Galsatec.Properties {
    public partial class Strings {
        
        public static string USE_OFFICE_ASSIST {
            get {
                return ResourceManager.GetString("USE_OFFICE_ASSIST", resourceCulture);
            }
        }
        
        public static string USE_PUBLIC_DESCRIPTION {
            get {
                return ResourceManager.GetString("USE_PUBLIC_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string USE_SHARED_ITEM_DESCRIPTION {
            get {
                return ResourceManager.GetString("USE_SHARED_ITEM_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string USER {
            get {
                return ResourceManager.GetString("USER", resourceCulture);
            }
        }
        
        public static string USER_CREATED {
            get {
                return ResourceManager.GetString("USER_CREATED", resourceCulture);
            }
        }
        
        public static string USER_MUST_CHANGE_PASSWORD_NEXT {
            get {
                return ResourceManager.GetString("USER_MUST_CHANGE_PASSWORD_NEXT", resourceCulture);
            }
        }
        
        public static string USERNAME {
            get {
                return ResourceManager.GetString("USERNAME", resourceCulture);
            }
        }
        
        public static string USERNAME_OR_EMAIL_ADDRESS {
            get {
                return ResourceManager.GetString("USERNAME_OR_EMAIL_ADDRESS", resourceCulture);
            }
        }
        
        public static string USERS {
            get {
                return ResourceManager.GetString("USERS", resourceCulture);
            }
        }
        
        public static string USERS_MUST_BE_SIGNED_IN {
            get {
                return ResourceManager.GetString("USERS_MUST_BE_SIGNED_IN", resourceCulture);
            }
        }
        
        public static string VALUE_PLACEHOLDER {
            get {
                return ResourceManager.GetString("VALUE_PLACEHOLDER", resourceCulture);
            }
        }
        
        public static string VERIFICATION_CODE {
            get {
                return ResourceManager.GetString("VERIFICATION_CODE", resourceCulture);
            }
        }
        
        public static string VERIFY {
            get {
                return ResourceManager.GetString("VERIFY", resourceCulture);
            }
        }
        
        public static string VERSION {
            get {
                return ResourceManager.GetString("VERSION", resourceCulture);
            }
        }
        
        public static string VERSIONS {
            get {
                return ResourceManager.GetString("VERSIONS", resourceCulture);
            }
        }
        
        public static string VIDEO {
            get {
                return ResourceManager.GetString("VIDEO", resourceCulture);
            }
        }
        
        public static string VIEW {
            get {
                return ResourceManager.GetString("VIEW", resourceCulture);
            }
        }
        
        public static string VIEW_ALL {
            get {
                return ResourceManager.GetString("VIEW_ALL", resourceCulture);
            }
        }
        
        public static string VIEW_DATA {
            get {
                return ResourceManager.GetString("VIEW_DATA", resourceCulture);
            }
        }
        
        public static string VIEW_DETAILS {
            get {
                return ResourceManager.GetString("VIEW_DETAILS", resourceCulture);
            }
        }
        
        public static string VIEW_FILE {
            get {
                return ResourceManager.GetString("VIEW_FILE", resourceCulture);
            }
        }
        
        public static string VIEW_MESSAGE {
            get {
                return ResourceManager.GetString("VIEW_MESSAGE", resourceCulture);
            }
        }
        
        public static string VIEW_OCR_HIGHLIGHTS {
            get {
                return ResourceManager.GetString("VIEW_OCR_HIGHLIGHTS", resourceCulture);
            }
        }
        
        public static string VIEW_SHARED_ITEMS {
            get {
                return ResourceManager.GetString("VIEW_SHARED_ITEMS", resourceCulture);
            }
        }
        
        public static string VIEWED {
            get {
                return ResourceManager.GetString("VIEWED", resourceCulture);
            }
        }
        
        public static string VIEWS {
            get {
                return ResourceManager.GetString("VIEWS", resourceCulture);
            }
        }
        
        public static string WARNING {
            get {
                return ResourceManager.GetString("WARNING", resourceCulture);
            }
        }
        
        public static string WARNING_MOUNTING_REMOVABLE_WITH_TS {
            get {
                return ResourceManager.GetString("WARNING_MOUNTING_REMOVABLE_WITH_TS", resourceCulture);
            }
        }
        
        public static string WARNING_OFFLINE_FILES_QUOTA {
            get {
                return ResourceManager.GetString("WARNING_OFFLINE_FILES_QUOTA", resourceCulture);
            }
        }
        
        public static string WARNING_UNRELIABLE_SSE {
            get {
                return ResourceManager.GetString("WARNING_UNRELIABLE_SSE", resourceCulture);
            }
        }
        
        public static string WEB_CLIENT {
            get {
                return ResourceManager.GetString("WEB_CLIENT", resourceCulture);
            }
        }
        
        public static string WEB_CLIENT_DISABLED_MESSAGE {
            get {
                return ResourceManager.GetString("WEB_CLIENT_DISABLED_MESSAGE", resourceCulture);
            }
        }
        
        public static string WEB_SHORTCUT {
            get {
                return ResourceManager.GetString("WEB_SHORTCUT", resourceCulture);
            }
        }
        
        public static string WEB_SHORTCUT_CORRUPT_MESSAGE {
            get {
                return ResourceManager.GetString("WEB_SHORTCUT_CORRUPT_MESSAGE", resourceCulture);
            }
        }
        
        public static string WEBSITE_URL {
            get {
                return ResourceManager.GetString("WEBSITE_URL", resourceCulture);
            }
        }
        
        public static string WELCOME_TO_GALSATEC {
            get {
                return ResourceManager.GetString("WELCOME_TO_GALSATEC", resourceCulture);
            }
        }
        
        public static string WHAT_WOULD_YOU_LIKE_TO_DO {
            get {
                return ResourceManager.GetString("WHAT_WOULD_YOU_LIKE_TO_DO", resourceCulture);
            }
        }
        
        public static string WHATS_AN_AUTHENTICATOR_APP {
            get {
                return ResourceManager.GetString("WHATS_AN_AUTHENTICATOR_APP", resourceCulture);
            }
        }
        
        public static string WHEN_FILES_ARE_DOWNLOADED_OR_CHANGE {
            get {
                return ResourceManager.GetString("WHEN_FILES_ARE_DOWNLOADED_OR_CHANGE", resourceCulture);
            }
        }
        
        public static string WHEN_FILES_CHANGE {
            get {
                return ResourceManager.GetString("WHEN_FILES_CHANGE", resourceCulture);
            }
        }
        
        public static string WHERE {
            get {
                return ResourceManager.GetString("WHERE", resourceCulture);
            }
        }
        
        public static string WHITEBOARD {
            get {
                return ResourceManager.GetString("WHITEBOARD", resourceCulture);
            }
        }
        
        public static string WHOOPS {
            get {
                return ResourceManager.GetString("WHOOPS", resourceCulture);
            }
        }
        
        public static string WORKING_FILE_RECOVERY {
            get {
                return ResourceManager.GetString("WORKING_FILE_RECOVERY", resourceCulture);
            }
        }
        
        public static string WRITE_PROTECT_ON_SAVE {
            get {
                return ResourceManager.GetString("WRITE_PROTECT_ON_SAVE", resourceCulture);
            }
        }
        
        public static string YES {
            get {
                return ResourceManager.GetString("YES", resourceCulture);
            }
        }
        
        public static string YES_CANCEL {
            get {
                return ResourceManager.GetString("YES_CANCEL", resourceCulture);
            }
        }
        
        public static string YES_CONTINUE {
            get {
                return ResourceManager.GetString("YES_CONTINUE", resourceCulture);
            }
        }
        
        public static string YESTERDAY {
            get {
                return ResourceManager.GetString("YESTERDAY", resourceCulture);
            }
        }
        
        public static string YOU {
            get {
                return ResourceManager.GetString("YOU", resourceCulture);
            }
        }
        
        public static string YOU_HAVE_BEEN_SIGNED_OUT {
            get {
                return ResourceManager.GetString("YOU_HAVE_BEEN_SIGNED_OUT", resourceCulture);
            }
        }
        
        public static string YOUR_DEVICE {
            get {
                return ResourceManager.GetString("YOUR_DEVICE", resourceCulture);
            }
        }
        
        public static string ZOOM {
            get {
                return ResourceManager.GetString("ZOOM", resourceCulture);
            }
        }
    }
}
