using System;
using System.Collections.Generic;
using Galsatec.Logging;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Updates;
using WelriNia.Messages;
using static Galsatec.Settings.SystemSettings.Service;
using Galsatec.Utils;
using Managers = Galsatec.Managers;
using Properties = Galsatec.Properties;
using Settings = Galsatec.Settings;

namespace WelriNia;

internal class WelriNiaComms {
	private static WelriNiaCommsClient CommsClient { get; set; } = new();

	private static readonly Dictionary<ClientMessageId, MessageHandler> MessageHandlers = new() {
		{ClientMessageId.UpdateInstallerStartResult, HandleServiceStartedInstallerResult},
		{ClientMessageId.VerifyUpdateImageAtPath, HandleVerifyUpdateImageAtPath},
		{ClientMessageId.PathForPidResponse, HandlePidForPathResponse},
		{ClientMessageId.RetrieveDeviceIDResponse, HandleDeviceIdResponse},
		{ClientMessageId.ConnectionEstablished, HandleConnectionEstablished},
		{ClientMessageId.IsBitLockerEnabled, HandleIsBitLockerEnabled}
	};

	public static void Start() {
		const string fn = nameof(WelriNiaComms) + ":";

		Logger.i(fn + " Connecting to service");
		
		CommsClient.OnMessageReceived += Client_OnMessageReceived;
		
		CommsClient.Start();
	}

	public static void Stop() {
		const string fn = nameof(WelriNiaComms) + ":";

		Logger.shutdown(fn + " Disconnecting from service");
		
		CommsClient.OnMessageReceived -= Client_OnMessageReceived;

		CommsClient.Stop();
	}

	public static void SendVersionControlAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.VersionControlAQS, advancedQuerySyntax); }
	public static void SendGalsatecMenuAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.GalsatecMenuAQS, advancedQuerySyntax); }
	public static void SendBookmarksAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.BookmarksAQS, advancedQuerySyntax); }
	public static void SendDuplicateItemAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.DuplicateItemAQS, advancedQuerySyntax); }
	public static void SendDuplicateInAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.DuplicateInAQS, advancedQuerySyntax); }
	public static void SendOfficeOnlineAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.OfficeOnlineAQS, advancedQuerySyntax); }
	public static void SendOffice365AQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.Office365AQS, advancedQuerySyntax); }
	public static void SendRefreshDirectoryAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.RefreshDirectoryAQS, advancedQuerySyntax); }
	public static void SendCustomFieldsAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.CustomFieldsAQS, advancedQuerySyntax); }
	public static void SendMashletsAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.MashletsAQS, advancedQuerySyntax); }
	public static void SendOfflineAddAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.OfflineAddAQS, advancedQuerySyntax); }
	public static void SendOfflineRemoveAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.OfflineRemoveAQS, advancedQuerySyntax); }
	public static void SendOfflineUpdateAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.OfflineUpdateAQS, advancedQuerySyntax); }
	public static void SendOfflineUpdateAllAQS(string advancedQuerySyntax) { SendToServer(ServerMessageId.OfflineUpdateAllAQS, advancedQuerySyntax); }

	public static void InternationaliseExplorerContextMenu() {
		SendToServer(ServerMessageId.GalsatecMenuText, Properties.Strings.GALSATEC_APP_NAME);
		SendToServer(ServerMessageId.BookmarkAddMenuText, Properties.Strings.BOOKMARK_ADD);
		SendToServer(ServerMessageId.BookmarkDeleteMenuText, Properties.Strings.BOOKMARK_DELETE);
		SendToServer(ServerMessageId.CheckInMenuText, Properties.Strings.CHECK_IN);
		SendToServer(ServerMessageId.CheckOutMenuText, Properties.Strings.CHECK_OUT);
		SendToServer(ServerMessageId.CheckOutDetailsMenuText, Properties.Strings.CHECKOUT_DETAILS);
		SendToServer(ServerMessageId.DuplicateItemMenuText, Properties.Strings.DUPLICATE);
		SendToServer(ServerMessageId.DuplicateInMenuText, Properties.Strings.DUPLICATE_IN);
		SendToServer(ServerMessageId.RefreshDirectoryText, Properties.Strings.REFRESH);
		SendToServer(ServerMessageId.CustomFieldsText, Properties.Strings.CUSTOM_FIELDS);
		SendToServer(ServerMessageId.OfflineAddText, Properties.Strings.MAKE_AVAILABLE_OFFLINE);
		SendToServer(ServerMessageId.OfflineRemoveText, Properties.Strings.REMOVE_FROM_OFFLINE_FILES);
		SendToServer(ServerMessageId.OfflineUpdateText, Properties.Strings.UPDATE_OFFLINE_FILE);
		SendToServer(ServerMessageId.OfflineUpdateAllText, Properties.Strings.UPDATE_OFFLINE_FILES);
		SendToServer(ServerMessageId.MashletsText, "MaSH it");

		string s = Managers.i18n.LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.EDIT_WITH_NAME, "name", "Office (desktop)", Managers.i18n.LocaliseOptions.None);
		SendToServer(ServerMessageId.OpenOfficeCloudDocumentWithLocalApp, s);
		
		s = Managers.i18n.LocaliseManager.LocaliseUsingKeyValue(Properties.Strings.EDIT_WITH_NAME, "name", "Office 365 (web)", Managers.i18n.LocaliseOptions.None);
		SendToServer(ServerMessageId.OpenOfficeCloudDocumentWithBrowser, s);
	}

	public static void SendMountedDriveMessage(char driveLetter) {
		SendToServer(ServerMessageId.MountedDrive, driveLetter.ToString());
	}

	public static void SendStopServiceMessage() {
		SendToServer(ServerMessageId.StopService, null);
	}

	public static bool IsBitLockerEnabled() {
		bool enabled = false;

		var threadLock = new ThreadLock();

		void Handler(string response) {
			const string fn = nameof(WelriNiaComms) + ":";

			try {
				if (response.StartsWith(Pipe.ErrorToken)) {
					throw new Exception(response[Pipe.ErrorToken.Length..]);
				}

				if (bool.TryParse(response, out bool result)) {
					enabled = result;
				}
			} catch (Exception ex) {
				Logger.w($"{fn} Failed to determine if BitLocker is enabled. Reason:{ex.Message}");
				enabled = false;
			} finally {
				threadLock.Unlock();
			}
		}

		IsBitlockerEnabledResponseHandler += Handler;

		ThreadUtils.RunActionInBackground(() => { SendToServer(ServerMessageId.IsBitLockerEnabledRequest, null); });

		threadLock.WaitWithTimeout(Pipe.MessageTimeout);

		IsBitlockerEnabledResponseHandler -= Handler;

		return enabled;
	}

	public static string? RequestDeviceID() {
		string? deviceID = null;

		var threadLock = new ThreadLock();

		void Handler(string response) {
			const string fn = nameof(WelriNiaComms) + ":";

			try {
				if (response.StartsWith(Pipe.ErrorToken)) {
					throw new Exception(response[Pipe.ErrorToken.Length..]);
				}

				deviceID = response;
			} catch (Exception ex) {
				Logger.w($"{fn} Failed to retrieve device ID. Reason:{ex.Message}");
			} finally {
				threadLock.Unlock();
			}
		}

		RetrieveDeviceIdResponseHandler += Handler;

		ThreadUtils.RunActionInBackground(() => {
			SendToServer(ServerMessageId.RetrieveDeviceIDRequest, null);
		});

		threadLock.WaitWithTimeout(Pipe.MessageTimeout);

		RetrieveDeviceIdResponseHandler -= Handler;

		return deviceID;
	}

	public static string? RequestPathForPid(int pid) {
		string? resolvedPath = null;

		var threadLock = new ThreadLock();

		void Handler(string response) {
			const string fn = nameof(WelriNiaComms) + ":";

			try {
				string[] values = response.Split('\t');

				if (int.Parse(values[0]) == pid) {
					string path = values[1];
					
					if (path.StartsWith(Pipe.ErrorToken)) {
						string s = path[Pipe.ErrorToken.Length..];
						threadLock.Unlock();
						throw new Exception(s);
					}

					resolvedPath = path;
					threadLock.Unlock();
				}
			} catch (Exception ex) {
				Logger.w($"{fn} Failed to retrieve path for pid '{pid}'. Reason:{ex.Message}");
			}
		}

		PidForPathResponseHandler += Handler;

		ThreadUtils.RunActionInBackground(() => { SendToServer(ServerMessageId.PathForPidRequest, pid.ToString()); });

		threadLock.WaitWithTimeout(Pipe.MessageTimeout);

		PidForPathResponseHandler -= Handler;

		return resolvedPath;
	}

	private delegate void MessageHandler(string arg);

	public static void SendToServer(ServerMessageId serverMessageId, string? arg) {
		string encryptedArg = CryptString.Encrypt(arg); // Ideally we'd don't send any credentials or data that needs encrypting

		var message = new WelriNiaServerMessage(serverMessageId, encryptedArg);

		CommsClient.SendToServer(message);
	}

	private static void Client_OnMessageReceived(WelriNiaClientMessage? message) {
		if (message != null) {
			string? arg = CryptString.Decrypt(message.Arg);

			if (arg != null) {
				// WARNING: From this point on ALL code assumes the arg is DECRYPTED!

				message.Arg = arg;
				
				if (MessageHandlers.TryGetValue(message.ClientMessageId, out MessageHandler? messageHandler)) {
					messageHandler?.Invoke(message.Arg);

					return;
				}
			}
		}

		string messageString = message == null ? "(null)" : $"{message}";
		
		Logger.w($"{nameof(WelriNiaComms)}: Received unknown message: '{messageString}'");
	}

	private static void HandleServiceStartedInstallerResult(string result) {
		const string fn = nameof(WelriNiaComms) + ":";

		if (bool.TryParse(result, out bool b)) {
			Logger.i($"{fn} WelriNia started installer with result: '{b}'");

			if (b) {
				StartupManager.UpdateState(StartupState.InstallingUpdate, true);
			}
		} else {
			Logger.e($"{fn} failed to parse WelriNia installer result: '{result}'");
		}
	}

	private static void HandleVerifyUpdateImageAtPath(string path) {
		Exception? ex = UpdateManager.VerifyImageForServiceAtPath(path);

		string result = ex == null ? Settings.SystemSettings.Service.Updater.VerifySuccess : ex.Message;

		Logger.i($"{nameof(WelriNiaComms)}: Sending verify result '{result}' to service for update image");

		SendToServer(ServerMessageId.VerifyUpdateImageResult, result);
	}

	private static event RetrievDeviceIdResponseCallback? RetrieveDeviceIdResponseHandler;

	private delegate void RetrievDeviceIdResponseCallback(string arg);

	private static event PidForPathResponseCallback? PidForPathResponseHandler;

	private delegate void PidForPathResponseCallback(string arg);

	private static event IsBitLockerEnabledResponseCallback? IsBitlockerEnabledResponseHandler;

	private delegate void IsBitLockerEnabledResponseCallback(string arg);

	private static void HandlePidForPathResponse(string response) {
		PidForPathResponseHandler?.Invoke(response);
	}

	private static void HandleDeviceIdResponse(string response) {
		RetrieveDeviceIdResponseHandler?.Invoke(response);
	}

	private static void HandleConnectionEstablished(string response) {
		const string fn = nameof(WelriNiaComms) + ":";
		
		Logger.i(fn + " Connected to service (Timestamp: " + response + ")");
	}

	private static void HandleIsBitLockerEnabled(string response) {
		IsBitlockerEnabledResponseHandler?.Invoke(response);
	}
}
