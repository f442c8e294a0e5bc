/*
 * Makes KeePass a client of a remote password server. The plug-in hooks KeePass document, entry,
 * group and dialog events. RefreshUserInterface rebuilds an in-memory database from the server's
 * folder tree, and local adds, edits, moves and deletes go to the server through _client, each
 * call wrapped by RestCallWrapper. Two GUID maps link server ids to local groups and entries, and
 * a third map holds per-item permission flags. Passwords stay blank locally until HandleStringRead
 * fetches them on read. Code that changes the database itself must set _eventsSuppressed first,
 * and an offline mode opens an encrypted local cache instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using KeePass.App;
using KeePass.Forms;
using KeePass.Plugins;
using KeePass.Resources;
using KeePass.UI;
using KeePass.Util;

using KeePassLib;
using KeePassLib.Collections;
using KeePassLib.Cryptography;
using KeePassLib.Interfaces;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;
using KeePassLib.Utility;

using PassMan.Client;
using PassMan.Client.ServiceModels;

using PasswordServerPlugin.Properties;

namespace PasswordServerPlugin
{
    /// <summary>
    /// A KeePass plug-in interface for KeePass to Pleasant Password Server
    /// </summary>
    /// <remarks>
    /// This plug-in interface links KeePass with Pleasant Password Server (server). This
    /// link allows users to store and manage their passwords uploaded to the server, instead
    /// of locally in a KDBX file(s). To use this plug-in a user must connect to password server.
    /// The user can also choose to work offline, which will
    /// cache the passwords for the user locally on their machine for sporadic offline use
    /// (until they re-sync).
    /// </remarks>
    [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "KeePass uses underscores.")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This plugin's purpose is to make KeePass a client of Password Server.")]
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This plugin's purpose is to make KeePass a client of Password Server.")]
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This plugin's purpose is to make KeePass a client of Password Server.")]
    public class PasswordServerPluginExt : Plugin
    {
        #region Constants

        /// <summary>
        /// The delegate exception handler type is for encapsulating any additional error handling that needs to occur when a WebException is thrown by the RestCallWrapper function.
        /// </summary>
        /// <param name="exception">The exception being passed to the exception handler.</param>
        /// <returns>A value indicating whether or not the call to ExceptionHandler was successful and the outer loop is safe to continue.</returns>
        private delegate bool ExceptionHandlerType(Exception exception);

        /// <summary>
        /// This menu text is also used as a key: SetPasswordServerButtonState compares each
        /// drop-down item's Text with it and leaves only this item visible while the workspace is
        /// locked.
        /// </summary>
        private const string GoToAdminSite = "Go To Admin Website...";
        /// <summary>
        /// Keys into the per-item flag dictionaries held in _itemMetaInformation.
        /// HasViewEntryPasswordAccess is the exception: it is stored as the text "True" or "False"
        /// in each entry's CustomData and read by CheckViewEntryPasswordPermission.
        /// </summary>
        private const string HasViewEntryContentsAccess = "HasViewEntryContentsAccess";
        private const string HasModifyEntriesAccess = "HasModifyEntriesAccess";
        private const string HasViewEntryPasswordAccess = "HasViewEntryPasswordAccess";
        /// <summary>
        /// Flag added to an entry's meta information once HandleStringRead has fetched its
        /// password. CopyPwEntryToSCredential sends a password only for entries that carry this
        /// flag or that have no meta information at all, so updates never push an unfetched blank
        /// password.
        /// </summary>
        private const string PasswordRetrieved = "PasswordRetrieved";
        private const string TitleBar = "Pleasant Password Server - KeePass Password Safe";
        private const string OfflineModeTitleBar = "Offline Mode";
        /// <summary>
        /// Character class matching one '/'. ValidateAllCredentials uses it to detect slashes in
        /// imported names, and FixValidationErrors uses it to replace each one with a backslash.
        /// </summary>
        private const string InvalidRegexPattern = "[/]";
        private const string UnnamedFolderDefault = "<Unnamed>";
        private const string FolderNameIsEmpty = "Folders cannot have empty names.  Folders with empty names will be renamed to '<Unnamed>'.";
        private const string NameContainsSlash = "Names of Folders and Entries cannot contain '/' (slash). The slashes will be replaced with '\\' (backslash).";
        private const string AddToFavouritesText = "Add To Favourites";
        private const string RemoveFromFavouritesText = "Remove From Favourites";
        private const string PleasantKeePassFolder = "PleasantKeePass";

        /// <summary>
        /// The Keepass client identifier needs to be the same one referenced in Pleasant Password Server.
        /// Both PasswordServer KeePass and KeePass plugins need to use the same ID, do not change without propagating the change.
        /// </summary>
        private const string KeePassClientIdentifier = "{00000000-0000-0000-0000-000000000000}";

        internal const int ServiceDefaultPort = 10001;
        private const int MaxRequestBodySize = 26206208;
        internal const string RedirectUri = "kp4pps://callback";
        internal const string IpcEventName = "kp4pps";

        #endregion

        #region Instance Fields

        /// <summary>
        /// Maps server ids to the local groups built from them. CopySCredentialGroupToPwGroup sets
        /// each group's Uuid to its server id, so a key and its group's Uuid normally match. The
        /// event handlers treat a group absent from this map as local-only and send nothing for it.
        /// </summary>
        private readonly Dictionary<Guid, PwGroup> _guidToGroupMapping = new Dictionary<Guid, PwGroup>();
        /// <summary>
        /// Maps server ids to local entries. RefreshUserInterface clears it, and it is refilled by
        /// AddEntriesToGroup, search results and successful adds. An entry missing here is treated
        /// as orphaned: its reads and updates are not sent to the server.
        /// </summary>
        private readonly Dictionary<Guid, PwEntry> _guidToEntryMapping = new Dictionary<Guid, PwEntry>();
        /// <summary>
        /// Per-item flags keyed by server id: the view and modify permissions copied from the
        /// server, PasswordRetrieved, and for newly added items a copy of the parent folder's
        /// flags. CreateItemMetaInformation uses Dictionary.Add, so each id may be registered only
        /// once between clears.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, bool>> _itemMetaInformation = new Dictionary<Guid, Dictionary<string, bool>>();
        /// <summary>
        /// Set to an entry or group id after HandleDragAndDrop has sent a move to the server, so
        /// the remove and add list events KeePass raises for the same move are not sent again as a
        /// delete and a create. The add handlers reset it to Guid.Empty; the remove handlers only
        /// compare it.
        /// </summary>
        private Guid _suppressNextRemoveAddOnObjectGuid = Guid.Empty;

        /// <summary>
        /// Created in HandleApplicationStarted; members that call the server assume it is set, so
        /// they may run only after startup.
        /// </summary>
        private PassManClient _client;
        private PwGroup _rootGroup;
        /// <summary>
        /// Virtual group holding the same PwEntry objects as the main tree. EntryIsFavourite tests
        /// membership by reference, so the entries added here must be the tree's own objects.
        /// </summary>
        private PwGroup _userFavouritesGroup;
        private ToolStripMenuItem _togglefavouriteMenuItem;
        /// <summary>
        /// The Clear Offline Cache menu item. RefreshUserInterface shows it only while a cache or
        /// configuration file exists, and SetMenuState enables it only online.
        /// </summary>
        private ToolStripItem CacheButton;
        private ToolStripMenuItem PassServerButton;
        private IPluginHost m_host;

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private PwDatabase _pwDb;
        /// <summary>
        /// While true, the KeePass event handlers return early. Code that writes entries or reads
        /// their strings on its own behalf sets it and then restores it; a missed reset leaves the
        /// plug-in ignoring every later user edit.
        /// </summary>
        private bool _eventsSuppressed;
        private PasswordServerFileManager _fileManager;
        /// <summary>
        /// _offlineMode means the session should work from the cache, _inOfflineMode means
        /// ConnectOffline has passed the credential check and tried to load it, and
        /// _connectedToServer gates every handler that sends changes. They are set separately, so
        /// combinations such as offline requested but not yet loaded occur during startup and
        /// login.
        /// </summary>
        private bool _offlineMode;
        private bool _inOfflineMode;
        private bool _connectedToServer;
        private string _serverName;
        private string _userName;
        private string _clientCertificate;
        private bool _isOfflinePermitted;
        private string _adminSiteRootUrl;
        /// <summary>
        /// Identifier built by ComputeCustomIconsHashIdentifier when the root folder was last
        /// loaded or its icons last saved; SaveCustomIcons uploads only when the current value
        /// differs from this one.
        /// </summary>
        private string _currentCustomIconsHashIdentifier;

        /// <summary>
        /// Joins several auto-type sequences that share one window name into a single custom field
        /// value in CopyPwEntryToSCredential; CopySCredentialToPwEntry splits the value back on the
        /// same text.
        /// </summary>
        private const string AutotypeSeparator = "@@@_SEP_@@@";

        #endregion

        #region Properties

        private static MainForm MainForm
        {
            get { return KeePass.Program.MainForm; }
        }

        /// <summary>
        /// Server attachments of the entry being edited, loaded in HandlePreEntryEdit and
        /// FullEntryUpdate. CopyPwEntryToAttachmentList looks up AttachmentId here by file name so
        /// that updates keep the server's ids. HandlePostEntryEdit sets it back to null.
        /// </summary>
        private IEnumerable<SAttachment> OnlineAttachmentCache { get; set; }
        /// <summary>
        /// Static so that folder expand states survive CreateNewDatabase and every rebuild of the
        /// tree. StoreFolderExpandState fills it, and CreateNewPwGroup reads it; ids missing from
        /// it open collapsed.
        /// </summary>
        private static readonly Dictionary<Guid, bool> FolderExpandStateMapping = new Dictionary<Guid, bool>();
        /// <summary>
        /// Built from the server URL after a successful login; only its Host is used, by
        /// GetServerPing.
        /// </summary>
        private UriBuilder ServerBaseUrl { get; set; }

        /// <summary>
        /// When a user is online the DisconnectToolStripButton allows the user to disconnect
        /// and enter offline mode by creating a cache of the user info.
        /// </summary>
        private ToolStripButton DisconnectToolStripButton
        {
            get
            {
                // Created once on first access and then reused, so Initialize, SetMenuState and
                // HandleFileLocking all act on the same button. It starts hidden and disabled
                // until the menu state is set.
                return disconnectToolStripButton ?? (disconnectToolStripButton = new ToolStripButton("Disconnect/Cache...", null, HandleGoOffline)
                    {
                        Enabled = false,
                        Visible = false
                    });
            }
        }
        private ToolStripButton disconnectToolStripButton;

        /// <summary>
        /// When a user is offline the ConnectToolStripButton allows the user to attempt to
        /// reconnect to the server by exiting offline mode.
        /// </summary>
        private ToolStripButton ConnectToolStripButton
        {
            get
            {
                // Same create-once pattern as the Disconnect button. SetMenuState shows it only in
                // the offline layout, and the blue text sets it apart from the other menu items.
                return connectToolStripButton
                    ?? (connectToolStripButton = new ToolStripButton("Connect...", null, HandleGoOnline)
                    {
                        Enabled = false,
                        Visible = false,
                        ForeColor=Color.Blue
                    });
            }
        }
        private ToolStripButton connectToolStripButton;

        /// <summary>
        /// When a user is working offline the WorkOfflineToolStripLabel displays as red text.
        /// </summary>
        private ToolStripLabel WorkOfflineToolStripLabel
        {
            get
            {
                return workOfflineToolStripLabel
                    ?? (workOfflineToolStripLabel = new ToolStripLabel("Working Offline")
                    {
                        Visible = false,
                        ForeColor=Color.Red
                    });
            }
        }
        private ToolStripLabel workOfflineToolStripLabel;

        /// <summary>
        /// A toolbar button that appears when the user is connected to a server and has "Favourited"
        /// at least one password. Clicking the button will simulate a search for all of their favourites.
        /// </summary>
        private ToolStripButton UserFavouritesToolStripButton
        {
            get
            {
                // Shown by RefreshUserInterface only when the server returned at least one
                // favourite. Clicking it calls ShowUserFavouritesGroup, which lists the virtual
                // favourites group.
                return userFavouritesToolStripButton
                       ?? (userFavouritesToolStripButton = new ToolStripButton("Favourites", Resources.star_folder, ShowUserFavouritesGroup)
                       {
                           Enabled = true,
                           Visible = false,
                           ForeColor = Color.Black
                       });
            }
        }
        private ToolStripButton userFavouritesToolStripButton;

        /// <summary>
        /// A separator used in the tool bar - if the user has "Favourited" at least one entry,
        /// this will display before the <see cref="UserFavouritesToolStripButton"/>
        /// </summary>
        private ToolStripSeparator UserFavouritesSeparator
        {
            get
            {
                return userFavouritesSeparator
                       ?? (userFavouritesSeparator = new ToolStripSeparator()
                       {
                           Visible = false,
                       });
            }
        }
        private ToolStripSeparator userFavouritesSeparator;

        #endregion

        #region IPlugin

        /// <summary>
        /// The IPlugin implementation of Initialize - registers the event handlers, menu items
        /// and toolbar buttons of this plugin with KeePass.
        /// </summary>
        /// <param name="host">The plug-in host.</param>
        public override bool Initialize(IPluginHost host)
        {
            DebugPrint("Plugin started.");
            log.Info("Pleasant PasswordServer Plugin Initializing...");

            // The folder named by PleasantKeePassFolder is created under roaming application data
            // before the file manager is built; CreateDirectory does nothing when the folder
            // already exists.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Directory.CreateDirectory(Path.Combine(appData, PleasantKeePassFolder));
            // The file manager receives configuration and cache paths in two application-data
            // folders, plus a cache policy file. Which of them it reads or writes is decided
            // inside PasswordServerFileManager, but RefreshUserInterface checks all four cache and
            // configuration files when deciding whether to show CacheButton.
            _fileManager = new PasswordServerFileManager(
                                                            appData + "/keepass/OfflineConfig.bin",
                                                            appData + "/keepass/CacheFile.kdbx",
                                                            appData + "/PleasantKeePass/OfflineConfig.bin",
                                                            appData + "/PleasantKeePass/CacheFile.kdbx",
                                                            appData + "/PleasantKeePass/CachePolicy.txt"
                                                        );

            // Main form events are routed to handlers here, so exports, attachment views,
            // drag-and-drop, refresh, search, locking and the credential check all involve the
            // server.
            MainForm.BeforeExport += HandleBeforeExport;
            MainForm.BeforeAttachmentShown += HandleBeforeAttachmentShown;
            MainForm.ApplicationStarted += HandleApplicationStarted;
            MainForm.ApplicationShown += HandleApplicationShown;
            MainForm.DragAndDrop += HandleDragAndDrop;
            MainForm.RefreshClicked += HandleRefreshClicked;
            MainForm.EditPermissionsClicked += HandleGoToAdminSite;
            MainForm.CheckUsernamePassword += HandleCheckUsernamePassword;
            MainForm.QuickSearchInitiated += HandleSearch;

            MainForm.EntryEditDialogLoad += HandlePreEntryEdit;                    // called before reading and dialog utilization
            MainForm.EntryEditDialogPostLoad += HandlePostEntryEdit;            // called after dialog closure

            MainForm.FileLocking += HandleFileLocking;
            MainForm.ImportInitiated += HandleImportInitiated;
            MainForm.ImportCompleted += HandleImportCompleted;
            IconPickerForm.IconPickerFormClose += HandleIconPickerFormClose;

            // These PwEntry and PwGroup events are static and fire for every entry and group. That
            // is why each handler first checks _connectedToServer, _eventsSuppressed and the id
            // mappings before sending anything.
            PwEntry.StringRead += HandleStringRead;
            PwEntry.StringChanged += HandleStringChanged;

            PwGroup.GroupListChanged += HandleGroupListChanged;
            PwGroup.EntryListChanged += HandleEntryListChanged;
            PwGroup.GroupChanged += HandleGroupChanged;

            PwEntry.EntryTouched += HandleEntryTouched;
            PwGroup.GroupTouched += HandleGroupTouched;

            PwEntryForm.LoadEvent += HandlePwEntryFormLoad;

            // Starts true. HandlePreEntryAdd sets it to false when the server refuses an add, and
            // HandlePostEntryAdd sets it back to true.
            MainForm.DisplayAddEntryForm = true;
            MainForm.EntryAddDialogLoad += HandlePreEntryAdd;
            MainForm.EntryAddDialogPostLoad += HandlePostEntryAdd;

            MainForm.GroupAddDialogLoad += HandlePreGroupAdd;
            MainForm.GroupAddDialogPostLoad += HandlePostGroupAdd;

            MainForm.GroupEditDialogLoad += HandlePreGroupEdit;                    // called before reading and dialog utilization
            MainForm.GroupEditDialogPostLoad += HandlePostGroupEdit;            // called after dialog closure

            MainForm.GroupDuplicateDialogPostLoad += HandleDuplicateGroupPostDialogLoad;
            MainForm.EntryDuplicateDialogPostLoad += HandleDuplicateEntryPostDialogLoad;

            // Password Server menu. CacheButton keeps a reference to the clear-cache item so that
            // other methods can show, hide and enable it.
            PassServerButton = new ToolStripMenuItem("Password Server");
            PassServerButton.DropDownItems.Add("Change Password...", null, HandleChangePassword);
            PassServerButton.DropDownItems.Add(GoToAdminSite, null, HandleGoToAdminSite);
            CacheButton = PassServerButton.DropDownItems.Add("Clear Offline Cache", null, HandleClearCache);
            PassServerButton.DropDownItems.Add("About Server", null, HandleAboutServer);

            // Inserting at Count - 1 places each item just before the last existing main-menu
            // item; the offline label is appended after everything.
            MainForm.MainMenu.Items.Insert(MainForm.MainMenu.Items.Count - 1, PassServerButton);
            MainForm.MainMenu.Items.Insert(MainForm.MainMenu.Items.Count - 1, ConnectToolStripButton);
            MainForm.MainMenu.Items.Insert(MainForm.MainMenu.Items.Count - 1, DisconnectToolStripButton);

            WorkOfflineToolStripLabel.Font = new Font(WorkOfflineToolStripLabel.Font, FontStyle.Bold);
            MainForm.MainMenu.Items.Add(WorkOfflineToolStripLabel);

            // Find returns an array, and [0] throws when no control named m_toolMain exists.
            // Inserting at Count - 2 places the favourites button and its separator before the
            // last two toolbar items.
            var toolStrip = (host.MainWindow.Controls.Find("m_toolMain", true)[0] as ToolStrip);
            toolStrip.Items.Insert(toolStrip.Items.Count - 2, UserFavouritesToolStripButton);
            toolStrip.Items.Insert(toolStrip.Items.Count - 2, UserFavouritesSeparator);

            // Starts in the online layout, then hides Disconnect again until Refresh learns
            // whether the server allows offline use.
            SetMenuState(true);
            EnableOfflineAccess(false);

            // Add Entry Context Menu items
            MainForm.EntryContextMenu.Items.Add(new ToolStripSeparator());

            // make sure the AddToFavourites context menu item is dynamically text as required
            MainForm.EntryContextMenu.Opening += EntryContextMenuOnOpening;
            // Its text switches between the add and remove captions in EntryContextMenuOnOpening
            // every time the entry context menu opens.
            _togglefavouriteMenuItem = new ToolStripMenuItem(AddToFavouritesText, null, HandleToggleFavouriteButton);
            MainForm.EntryContextMenu.Items.Add(_togglefavouriteMenuItem);


            var historyButton = new ToolStripMenuItem("View History", null, HandleHistoryButton);
            MainForm.EntryContextMenu.Items.Add(historyButton);

            var goToEntryButton = new ToolStripMenuItem("Open in Web Client", null, HandleGoToEntryButton);
            MainForm.EntryContextMenu.Items.Add(goToEntryButton);

            var copyEntryLinkButton = new ToolStripMenuItem("Copy Link to Entry", null, HandleCopyEntryLinkButton);
            MainForm.EntryContextMenu.Items.Add(copyEntryLinkButton);

            // Add Group Context Menu Items
            var goToGroupButton = new ToolStripMenuItem("Open in Web Client", null, HandleGoToGroupButton);
            MainForm.GroupContextMenu.Items.Add(goToGroupButton);

            var copyGroupLinkButton = new ToolStripMenuItem("Copy Link to Group", null, HandleCopyGroupLinkButton);
            MainForm.GroupContextMenu.Items.Add(copyGroupLinkButton);

            // The host is stored last, and the return value is true only when KeePass passed a
            // host.
            m_host = host;

            return m_host != null;
        }

        #endregion

        #region Clear Cache

        /// <summary>
        /// Clear the offline cache.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event args.</param>
        private void HandleClearCache(object sender, EventArgs e)
        {
            // Deletes the cached data through the file manager and hides the item.
            // RefreshUserInterface shows it again if cache files exist at the next rebuild.
            _fileManager.ClearCachedData();
            CacheButton.Visible = false;
        }

        #endregion

        #region IPlugin, Terminate Interface

        /// <summary>
        /// The IPlugin implementation of Terminate - this should be called by KeePass when the plugin is stopped
        /// </summary>
        public override void Terminate()
        {
            // Only the favourites button and separator are removed from the toolbar here; the
            // event subscriptions and menu items added in Initialize remain.
            var toolStrip = (m_host.MainWindow.Controls.Find("m_toolMain", true)[0] as ToolStrip);
            toolStrip.Items.Remove(UserFavouritesSeparator);
            toolStrip.Items.Remove(UserFavouritesToolStripButton);
        }

        #endregion

        #region Plugin Event Handlers / Methods


        /// <summary>
        /// Subscribes to each entry dialog's Closing event, so a failed server save can keep that
        /// dialog open.
        /// </summary>
        private void HandlePwEntryFormLoad(object sender, EventArgs e)
        {
            ((PwEntryForm)sender).Closing += HandlePwEntryFormClosing;
        }

        private void HandlePwEntryFormClosing(object sender, CancelEventArgs e)
        {
            PwEntryForm form = (PwEntryForm)sender;

            // FullEntryUpdate sets ServerSaveError when the server refused the save. The flag is
            // cleared here and the close is cancelled, so the user stays in the dialog with the
            // edits; because it is consumed once, the next OK closes normally unless another save
            // fails.
            if (form.DialogResult == DialogResult.OK)
            {
                if (form.ServerSaveError == true)
                {
                    form.ServerSaveError = false;
                    // server save failed - keep the form open
                    e.Cancel = true;
                }
            }
        }

        private void HandleSearch(object sender, EventArgs e)
        {
            // Offline, no server search is made.
            if (_offlineMode)
            {
                return;
            }

            // Suppression stays on while the found entries are created, so building them sends no
            // updates back to the server; every return path below resets it.
            _eventsSuppressed = true;

            var strSearch = MainForm.GetSearchText();

            SSearchResults results = null;
            try
            {
                RestCallWrapper(() =>
                {
                    results = _client.Search(new SearchArguments
                    {
                        Search = strSearch
                    });
                });
            }
            catch (PassManAuthException)
            {
                _eventsSuppressed = false;
                return;
            }
            catch (UnableToConnectException)
            {
                _eventsSuppressed = false;
                return;
            }

            if (results == null)
            {
                _eventsSuppressed = false;
                return;
            }

            // Hits already in the tree need nothing. Any other hit is fetched one at a time,
            // mapped, and placed in the local group of its server folder. A failed or empty fetch
            // skips only that hit.
            results.Credentials.ToList().ForEach(c =>
            {
                if (_guidToEntryMapping.ContainsKey(c.Id))//If we already know about it then we've already found it, move along.
                {
                    return;
                }
                SCredential credential = null;
                try
                {
                    RestCallWrapper(() =>
                    {
                        credential = _client.GetCredential(c.Id);
                    });
                }
                catch (Exception)
                {
                    return;
                }
                if (credential == null)
                {
                    return;
                }
                PwEntry newPwEntry = new PwEntry(true, true);
                _guidToEntryMapping.Add(credential.Id, newPwEntry);

                var group = _guidToGroupMapping[credential.GroupId];

                CopySCredentialToPwEntry(credential, newPwEntry, group);
            });

            _eventsSuppressed = false;
        }

        /// <summary>
        /// Runs after a login. It fetches server details, exits KeePass when this client is newer
        /// than the server, and writes the details to ServerInfo.txt so that HandleAboutServer can
        /// point to them while offline. It does nothing unless the session is connected and online.
        /// </summary>
        private void CacheServerInfo()
        {
            //In case we're offline, only try to retreive server info if we know we're online.
            if (!_connectedToServer || _offlineMode)
            {
                return;
            }
            SAboutServer info = new SAboutServer();
            try
            {
                // AboutServerExceptionHandler may switch to offline mode and ask for another
                // attempt. Other failures reach the catch below, which reports them and skips both
                // the version check and the file write.
                RestCallWrapper(() =>
                {
                    info = _client.GetServerInfo();
                }, AboutServerExceptionHandler);
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to retrieve server info. Please check your logs for more details.");
                log.Error("Unable to retrieve server info\n", e);
                return;
            }

            //check version compatibility. Make sure client version is not greater than server version, excluding 0.x debug installs.
            try
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                var clientVersion = new Version(currentVersion.Major, currentVersion.Minor, currentVersion.Build, 0);
                var serverVersion = new Version(info.ServerVersion);

                if (clientVersion > serverVersion && serverVersion.Major != 0)
                {
                    MessageBox.Show("The server is not compatible with this version of KeePass Client. Please ensure that you are using the KeePass Client for Password Server available from the Client Download page of your server, or provided by your administrator.");
                    log.Error($"Version incompatibility Client: {currentVersion} - Server: {serverVersion}");
                    MainForm.ExitApplication();
                }
            }
            catch (FormatException)
            {
                //Version string must have been mis-configured in the backend. We don't want to error out to a user because of this, because it's mostly just additional info.
            }

            //Save the server info locally so it can be displayed when the user is offline
            using (var fileStream = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/PleasantKeePass/ServerInfo.txt", FileMode.Create))
            {
                // FileMode.Create above replaces any earlier file. The cached text includes the
                // DNS information and a fresh ping result taken while writing.
                byte[] content = new UTF8Encoding(true).GetBytes(AboutServerInfoString(info, true));
                fileStream.Write(content, 0, content.Length);
            }
        }

        /// <summary>
        /// Returns any ping-able information for the server.
        /// </summary>
        /// <returns></returns>
        private string GetServerPing()
        {
            // Pings the server host with a 500 ms timeout. Any status other than TimedOut returns
            // the round-trip time in milliseconds as text, whatever that status is. An exception,
            // such as an unresolvable host, returns the error text instead.
            var pingSender = new Ping();

            // Send the ping.
            PingReply pingReply;
            try
            {
                pingReply = pingSender.Send(ServerBaseUrl.Host, 500);
            }
            catch (Exception)
            {
                return ("Error Pinging Server.");
            }

            if (pingReply != null)
            {
                if (pingReply.Status.Equals(IPStatus.TimedOut))
                {
                    return ("Timed out.");
                }

                return (pingReply.RoundtripTime.ToString());
            }
            return ("Could not find host.");
        }


        /// <summary>
        /// Called if the get about server REST call throws an exception
        /// </summary>
        /// <param name="exception">The exception thrown by the REST call</param>
        /// <returns>Boolean indicating whether or not the exception was successfully handled</returns>
        private bool AboutServerExceptionHandler(Exception exception)
        {
            // Also used by CacheServerInfo. Returning true makes RestCallWrapper call the server
            // again after ConnectOffline. Any other web error is rethrown from here, so it leaves
            // RestCallWrapper without the usual message box and refresh.
            if (exception.Message.Contains("Unable to connect"))
            {
                ConnectOffline();
                return true;
            }

            throw exception;
        }

        private void HandleAboutServer(object sender, EventArgs e)
        {
            // Offline or disconnected, only the location of the file written by CacheServerInfo is
            // shown.
            if (!_connectedToServer || _offlineMode)
            {
                MessageBox.Show("Unable to connect to server to get info.\n Info may be cached in: \n" + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\PleasantKeePass\\ServerInfo.txt");
                return;
            }
            SAboutServer info = new SAboutServer();
            try
            {
                RestCallWrapper(() =>
                {
                    info = _client.GetServerInfo();
                }, AboutServerExceptionHandler);

            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to retrieve server info. Please check your logs for more details.");
                log.Error("Unable to retrieve server info\n", ex);
                return;
            }

            // The exception handler above may have switched to offline mode during the call; in
            // that case no dialog is shown.
            if (!_offlineMode)
                MessageBox.Show(AboutServerInfoString(info));
        }

        /// <summary>
        /// showDnsInfo is true only for the cached file. Each call pings the server, so building
        /// the text can wait up to the ping timeout.
        /// </summary>
        private string AboutServerInfoString(SAboutServer info, bool showDnsInfo = false)
        {
            return "Net Version: " + info.NetVersion
                    + "\nServer Version: " + info.ServerVersion
                    + "\nOS Version: " + info.OsVersion
                    + "\n" + (showDnsInfo ? "DNS Information: " + info.DnsInformation + "\n" : "")
                    + "Ping: " + GetServerPing()
                    ;
        }

        /// <summary>
        /// Hands the user name, offline password and server name to the file manager;
        /// CheckCredentials later checks a login attempt against what is stored here.
        /// </summary>
        private void StoreUserData(string password)
        {
            DebugPrint("Storing User Data...");
            log.Debug("Storing user Data...");

            _fileManager.CacheUserData(_userName, password, _serverName);
        }

        /// <summary>
        /// Replaces all user keys of the master key with one password key. ToList copies the keys
        /// first, so removing them does not modify the collection being enumerated.
        /// </summary>
        private void ChangeDatabaseKey(string newKey)
        {
            foreach (var userKey in _pwDb.MasterKey.UserKeys.ToList())
            {
                _pwDb.MasterKey.RemoveUserKey(userKey);
            }
            var kpNewKey = new KcpPassword(newKey);
            _pwDb.MasterKey.AddUserKey(kpNewKey);
        }

        /// <summary>
        /// The cache is written under a key made of the offline password followed by
        /// GetUniqueDeviceId, and ConnectOffline builds the same string to open it. It therefore
        /// opens only with that password on a machine that yields the same device string.
        /// Afterwards the key returns to the fixed key CreateNewDatabase sets.
        /// </summary>
        private void CacheData(string password)
        {
            ChangeDatabaseKey(password + GetUniqueDeviceId());
            DebugPrint("CachingData...");
            log.Debug("Caching Data...");

            SOfflinePackage offlinePackage = null;

            try
            {
                offlinePackage = GetCredentialsFromServer();
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                //If we were unable to retrieve the credentials, just save the
                //old version. GetCredentialsFromServer will throw an exception
                //if it encounters an error. A cancelled usage comment goes on to
                //HandleGoOffline, which stays online.
            }

            // offlinePackage stays null when the download failed, so the database is cached with
            // whatever it currently holds and with no expiry from the server.
            _fileManager.CacheKeepassDb(_pwDb, _rootGroup, offlinePackage?.Expiry);
            ChangeDatabaseKey("export_password");
        }

        /// <summary>
        /// Clears the local password of every entry in the database, root included, for which
        /// modify access holds; entries without flags count as allowed through CheckPermission's
        /// default. Later reads fetch passwords again in HandleStringRead. Suppression around
        /// SetString keeps the blanking from being sent to the server.
        /// </summary>
        private void SetAllBlank()
        {
            DebugPrint("Setting all blank...");

            var allGroups = _pwDb.RootGroup.GetGroups(true);
            allGroups.Add(_pwDb.RootGroup);

            foreach (PwGroup group in allGroups)
            {
                foreach (PwEntry pwe in group.Entries)
                {
                    Guid entryId = new Guid(pwe.Uuid.UuidBytes);

                    if (CheckPermission(entryId, HasModifyEntriesAccess))
                    {
                        var s = pwe.Strings.GetSafe(PwDefs.PasswordField);
                        _eventsSuppressed = true;
                        s.SetString("");
                        _eventsSuppressed = false;
                    }
                }
            }
        }

        /// <summary>
        /// Asks for a usage comment when the server requires one for offline viewing of the root
        /// folder, then downloads the offline package through RefreshOffline. The
        /// OperationCanceledException thrown here passes through the filter in CacheData and is
        /// recognised in HandleGoOffline by its default message text.
        /// </summary>
        private SOfflinePackage GetCredentialsFromServer()
        {
            SOfflinePackage offlinePackage = null;
            string usageComment = null;

            //check for commentrequirement for viewing offline
            if (CheckCommentRequirement(new Guid(_pwDb.RootGroup.Uuid.UuidBytes), CommentActions.ViewOffline))
            {
                usageComment = GetUsageComment();
                // GetUsageComment returns "" on Cancel. An empty comment therefore cancels the
                // offline sync after the passwords have been blanked.
                if (usageComment == "")
                {
                    SetAllBlank();
                    log.Debug("User cannot sync passwords offline without submitting a usage comment.");
                    MessageBox.Show("User cannot sync passwords offline without submitting a usage comment.  Operation cancelled.");
                    throw new OperationCanceledException();
                }
                DebugPrint("Getting passwords from server... UsageComment: " + usageComment);
            }


            offlinePackage = RefreshOffline(usageComment);

            return offlinePackage;
        }
        /// <summary>
        /// Confirms, asks for a new offline password under the server's offline password policy,
        /// downloads and writes the cache, then switches to offline mode. A declined usage comment
        /// keeps the session online and refreshes the tree. An "Unable to connect" failure still
        /// goes offline with the last saved cache. Other errors are shown and rethrown after the
        /// finally block runs.
        /// </summary>
        private void HandleGoOffline(object sender, EventArgs e)
        {
            if (_eventsSuppressed)
            {
                return;
            }

            var answer = MessageBox.Show(
                "This will store a copy of your passwords on this computer so that they can be retreived offline. Do you want to continue?",
                "Warning",
                MessageBoxButtons.YesNo);

            if (answer == DialogResult.No)
                return;

            // The policy is fetched directly from _client, outside RestCallWrapper. It is shown to
            // the password dialog and later saved with the cache for the offline login dialog.
            var offlinePasswordPolicy = _client.GetOfflinePasswordPolicy();

            var frmWorkOffline = new PasswordServerWorkOfflineForm
            {
                IsServerVisible = false,
                UserName = _userName,
                Server = _serverName,
                Instructions = "Please enter a password for accessing the offline cache.",
                PasswordPolicy = offlinePasswordPolicy
            };

            if (frmWorkOffline.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The session is marked disconnected before the download, so the event handlers ignore
            // the changes made while the tree is rebuilt; the finally block sets the final state.
            _connectedToServer = false;
            DebugPrint("Going offline...");
            var offline = false;
            Control loader = null;
            try
            {
                var treeViewMainDatabase = (TreeView)MainForm.Controls.Find("m_tvGroups", true).First();

                // The overlay covers the group tree area: its top is the tree's position
                // translated into main-form coordinates, it starts at x = 0, and it has the tree's
                // height and the full form width.
                loader = new LoadingUserControl(
                    MainForm.PointToClient(
                        treeViewMainDatabase.Parent.PointToScreen(treeViewMainDatabase.Location)).Y,
                        0,
                        treeViewMainDatabase.Height,
                        MainForm.Width,
                        "Downloading your credentials for offline usage..."
                );

                MainForm.Controls.Add(loader);
                loader.BringToFront();

                DebugPrint("Refreshing and Caching data");
                // The order matters. CacheData needs the live server session to download the data,
                // StoreUserData records the password that CheckCredentials will test, and the
                // policy is saved for the offline login dialog.
                _eventsSuppressed = true;
                CacheData(frmWorkOffline.Password);
                StoreUserData(frmWorkOffline.Password);
                _fileManager.CachePasswordPolicy(offlinePasswordPolicy);
                _eventsSuppressed = false;
                offline = true;
            }
            catch (Exception ex)
            {
                DebugPrint("Message: " + ex.Message);
                if (ex.Message.Contains("Unable to connect"))
                {
                    MessageBox.Show("Can't connect to Server to Synchronize data, Trying last saved cache");
                    log.Debug("Can't connect to server to synchronize data, Trying last saved cache");
                    _connectedToServer = false;
                    offline = true;
                }
                else if (ex.Message.Contains("operation was canceled"))//the usage comment was cancelled so dont do anything.
                {
                    // The default message of OperationCanceledException contains this text, which
                    // is how a declined usage comment from GetCredentialsFromServer is recognised
                    // here.
                    offline = false;
                }
                else
                {
                    MessageBox.Show("Error Going offline: " + ex);
                    throw;
                }
            }
            finally
            {
                if (loader != null && MainForm.Controls.Contains(loader))
                {
                    MainForm.Controls.Remove(loader);
                }

                // With offline set, ConnectOffline receives the password just typed, and
                // _offlineMode is already true, so it skips both its confirmation and its password
                // prompt. Otherwise the online state is restored and the tree is reloaded under
                // suppression.
                if (offline)
                {
                    _eventsSuppressed = false;
                    _offlineMode = true;
                    ConnectOffline(frmWorkOffline.Password);
                }
                else
                {
                    _connectedToServer = true;
                    _offlineMode = false;
                    _eventsSuppressed = true;
                    Refresh();
                    _eventsSuppressed = false;
                }
            }
        }

        /// <summary>
        /// Switches between the online and offline layouts. Exactly one of Connect and Disconnect
        /// is shown, KeePass editing items appear only online, and the entry and group edit items
        /// are relabelled as view-only offline. Refresh may hide Disconnect again through
        /// EnableOfflineAccess.
        /// </summary>
        private void SetMenuState(bool isConnected)
        {
            ConnectToolStripButton.Enabled = !isConnected;
            ConnectToolStripButton.Visible = !isConnected;
            DisconnectToolStripButton.Enabled = isConnected;
            DisconnectToolStripButton.Visible = isConnected;
            WorkOfflineToolStripLabel.Visible = !isConnected;
            foreach (ToolStripItem item in MainForm.GetEditingItems())
            {
                item.Visible = isConnected;
            }

            if (isConnected)
            {
                foreach (ToolStripItem item in MainForm.GetEditEntryItems())
                {
                    item.Text = "&Edit/View Entry...";
                }

                foreach (ToolStripItem item in MainForm.GetEditGroupItems())
                {
                    item.Text = "Ed&it Group";
                }
                CacheButton.Enabled = true;
            }
            else
            {
                foreach (ToolStripItem item in MainForm.GetEditEntryItems())
                {
                    item.Text = "View Entry";
                }

                foreach (ToolStripItem item in MainForm.GetEditGroupItems())
                {
                    item.Text = "View Group";
                }
                CacheButton.Enabled = false;
            }
        }

        private void EnableOfflineAccess(bool enabled)
        {
            // Disconnect is shown and enabled only when the server reported offline use as
            // available.
            DisconnectToolStripButton.Enabled = enabled;
            DisconnectToolStripButton.Visible = enabled;
            //Don't enable the ConnectToolStripButton here, because we /need/ the user to
            //have to retype their password in order to entropy-lock the database.
        }

        /// <summary>
        /// Used when a server response began with '&lt;' and could not be read as JSON. It only
        /// shows the message and the offline layout; the cache is not loaded and the session flags
        /// stay unchanged.
        /// </summary>
        private void ConnectOfflineForProxyTimeout()
        {
            MessageBox.Show("Your secure proxy connection has timed out.\nPress 'Connect...' in the menu bar to resume this session.", "Connection Timeout", MessageBoxButtons.OK);
            SetMenuState(false); // disgring so user reconnects
        }

        /// <summary>
        /// Opens the local cache. Without a password it first asks for confirmation (unless already
        /// offline), then for user name, server and offline password, and saves them to the client
        /// configuration. With a password, as from HandleGoOffline, it goes straight to
        /// CheckCredentials. On success the cache is loaded into a new database and the offline
        /// layout is shown; on failure a message explains why.
        /// </summary>
        private void ConnectOffline(string password = null)
        {
            if (!_offlineMode && !_inOfflineMode)
            {
                if (MessageBox.Show("KeePass was unable to connect to Password Server. Would you like to view cached entries instead?" +
                    "\nThe last time you saved your cache was: " + _fileManager.GetCachedKeepassDbSaveDate()
                    + "\nDo you want to continue?", "Offline Mode", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    SetMenuState(false); // disgring so user reconnects
                    return;
                }
            }

            string pw;

            if (password == null)
            {
                var offlinePasswordPolicy = _fileManager.LoadCachedPasswordPolicy();
                var frmOpenOffline = new PasswordServerWorkOfflineForm
                {
                    UserName = _userName,
                    Server = _serverName,
                    IsServerVisible = true,
                    IsConfirmVisible = false,
                    Instructions = "Enter the password provided when creating the cache into order to access your passwords offline.",
                    PasswordPolicy = offlinePasswordPolicy
                };

                if (frmOpenOffline.ShowDialog() == DialogResult.OK)
                {
                    //If the dialog returns, the user correctly entered a password, and we should save the config info to disk.
                    _userName = frmOpenOffline.UserName;
                    _serverName = frmOpenOffline.Server;
                    pw = frmOpenOffline.Password;

                    // Both certificate thumbprints are carried over from the saved configuration,
                    // so an offline login does not drop the certificate choices made earlier.
                    var existingConfig = PasswordServerClientConfiguration.Load();
                    var newConfig = new PasswordServerClientConfiguration
                    {
                        UserName = _userName,
                        PasswordServer = _serverName,
                        IsOfflinePermitted = _isOfflinePermitted,
                        CertThumbprint = existingConfig.CertThumbprint,
                        ClientCertThumbprint = existingConfig.ClientCertThumbprint
                    };

                    newConfig.Save();
                }
                else
                {
                    return;
                }
            }
            else
            {
                pw = password;
            }

            DebugPrint("Connecting offline..");
            log.Debug("Connecting offline...");

            // CheckCredentials may delete an expired cache; in that case errorMessage says so and
            // nothing is loaded.
            if (CheckCredentials(pw, out var errorMessage))
            {
                _offlineMode = true;
                CreateNewDatabase();
                // KdbxFile reads into _pwDb, which CreateNewDatabase has just replaced, using the
                // key set in the try block below.
                KdbxFile f = new KdbxFile(_pwDb);
                _eventsSuppressed = true;
                DebugPrint("Loading cache...");
                log.Debug("Loading cache...");
                try
                {
                    // This must be the same string CacheData built, the password followed by the
                    // device string, or the cached file cannot be read.
                    ChangeDatabaseKey(pw + GetUniqueDeviceId());
                    _fileManager.LoadCachedKeepassDb(f);
                }
                catch (InvalidConfigException iex)
                {
                    // The file manager rejected the local configuration and supplied an enforced
                    // one; that one is saved and KeePass restarts to apply it.
                    _fileManager.SaveConfig(iex.EnforcedConfig);
                    MessageBox.Show("Config file is invalid, keepass will restart with a valid config file");
                    MainForm.RestartApplication();
                    return;
                }
                catch (Exception ex)
                {
                    DebugPrint("Error loading offline credentials");
                    MessageBox.Show("No offline data could be loaded.");
                    log.Debug("No offline data could be loaded:  " + ex);
                    SetMenuState(false); // disgring so user reconnects
                    return;
                }
                finally
                {
                    // The finally block runs on every path, including both early returns in the
                    // catch blocks. The key therefore always goes back to the fixed database key,
                    // and the offline flags are set even when loading ended in an error.
                    ChangeDatabaseKey("export_password");
                    _eventsSuppressed = false;
                    _inOfflineMode = true;
                    _connectedToServer = false;
                }
                DebugPrint("Loaded cache, Updating User interface");
                SetMenuState(false);
                // RefreshUserInterface rebuilds the mappings from the root group converted with a
                // null parent, and sets the offline window title because _offlineMode is true.
                RefreshUserInterface(CopyPwGroupToSCredentialGroup(_rootGroup, null));
            }
            else
            {
                // An empty message means the stored credentials did not match.
                if(string.IsNullOrWhiteSpace(errorMessage))
                {
                    errorMessage = "Could not open cache.  Please make sure your username and password are correct.";
                }
                var message = string.Format("User {0} cannot login offline:\n{1}", _userName, errorMessage);
                MessageBox.Show(message);
                log.Debug(message);
            }
            log.Debug("Finished connecting offline, cache loaded.");
            DebugPrint("Finished connecting offline.");
        }

        /// <summary>
        /// Returns true when the file manager accepts the user name, offline password and server
        /// name. Expired data is deleted so it cannot be opened later. Invalid data or any other
        /// failure returns false, with errorMessage explaining why.
        /// </summary>
        private bool CheckCredentials(string password, out string errorMessage)
        {
            errorMessage = string.Empty;
            DebugPrint("Checking offline data......");
            log.Debug("Checking users offline data...");
            try
            {
                if (_fileManager.CheckCacheCredentials(_userName, password, _serverName))
                {
                    log.Debug("User " + _userName + " can Login Offline.");
                    DebugPrint("User " + _userName + " can Login Offline.");
                    return true;
                }

                log.Debug("User " + _userName + " cannot Login Offline.");
                DebugPrint("User " + _userName + " cannot Login Offline.");
                return false;
            }
            catch (ExpiredDataException exception)
            {
                //In the event that the data is expired, we should remove the
                //keepass DB and the user data so that they can't get to it.
                errorMessage = exception.Message + "\nOffline data will be removed";
                _fileManager.ClearCachedData();
                log.Debug(errorMessage);
                DebugPrint(errorMessage);
                return false;
            }
            catch (InvalidDataException exception)
            {
                errorMessage = exception.Message;
                log.Debug(errorMessage);
                DebugPrint(errorMessage);
                return false;
            }
            catch (Exception)
            {
                errorMessage = "No offline data avaiable";
                log.Debug(errorMessage);
                DebugPrint(errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Same outcomes as CheckCredentials, but it only checks that a valid, unexpired cache
        /// exists, without a password. Callers use it to decide whether to offer offline mode; it
        /// deletes an expired cache as a side effect.
        /// </summary>
        private bool CanLoginOffline(out string errorMessage)
        {
            errorMessage = string.Empty;
            DebugPrint("Checking offline data......");
            log.Debug("Checking users offline data...");
            try
            {
                _fileManager.ValidateCachedKeepassDb();
                return true;
            }
            catch (ExpiredDataException exception)
            {
                //In the event that the data is expired, we should remove the
                //keepass DB and the user data so that they can't get to it.
                errorMessage = exception.Message + "\nOffline data will be removed";
                _fileManager.ClearCachedData();
                log.Debug(errorMessage);
                DebugPrint(errorMessage);
                return false;
            }
            catch (InvalidDataException exception)
            {
                errorMessage = exception.Message;
                log.Debug(errorMessage);
                DebugPrint(errorMessage);
                return false;
            }
            catch (Exception)
            {
                errorMessage = "No offline data avaiable";
                log.Debug(errorMessage);
                DebugPrint(errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Leaves offline mode. _offlineMode is cleared first so ConnectToPasswordServer runs as an
        /// online login, and it is set again if the login is cancelled or cannot connect. After a
        /// login a fresh database is filled from the server, server info is cached, passwords are
        /// blanked so they load on read, and the online menus return.
        /// </summary>
        private void HandleGoOnline(object sender, EventArgs e)
        {
            if (_eventsSuppressed)
            {
                return;
            }

            DebugPrint("Going online");
            _offlineMode = false;
            try
            {
                if (!ConnectToPasswordServer())
                {
                    // A cancelled login is turned into UnableToConnectException, so both outcomes
                    // share the catch below.
                    throw new UnableToConnectException("Canceled out of connect to password server");
                }
            }
            catch (UnableToConnectException)
            {
                _offlineMode = true;
                return;
            }
            _inOfflineMode = false;
            _connectedToServer = true;

            CreateNewDatabase();

            SCredentialGroup remoteRootGroup = null;
            IList<SCredential> userFavourites = null;
            try
            {
                RestCallWrapper(() =>
                {
                    remoteRootGroup = _client.GetDatabaseHierarchyZipped();
                });
                RestCallWrapper(() =>
                {
                    userFavourites = _client.GetUserFavourites();
                });
            }
            catch (PassManAuthException)
            {
                // On an authentication failure the newly created database stays empty and the
                // method ends.
                return;
            }

            RefreshUserInterface(remoteRootGroup, userFavourites);
            CacheServerInfo();//Get the server info and store it locally.


            SetAllBlank();

            SetMenuState(true);
        }

        /// <summary>
        /// Reads the selection from the list view that opened the context menu, so it only works
        /// for items owned by a ContextMenuStrip over a CustomListViewEx. Zero or several selected
        /// entries give null. An entry with no server mapping makes FirstOrDefault return the
        /// default pair, so the result is Guid.Empty rather than null.
        /// </summary>
        private Guid? GetSelectedEntryId(object sender)
        {
            var listView = ((sender as ToolStripMenuItem).Owner as ContextMenuStrip).SourceControl as CustomListViewEx;
            var selectedItems = listView.SelectedItems;
            if (selectedItems.Count != 1)
            {
                return null;
            }
            var firstSelectedItem = selectedItems[0];
            var itemTag = firstSelectedItem.Tag as PwListItem;
            PwEntry pwEntry = itemTag.Entry;
            
            var matchingPair = _guidToEntryMapping.FirstOrDefault(pw => pw.Value.Uuid == pwEntry.Uuid);

            return matchingPair.Key;
        }

        /// <summary>
        /// Same lookup for the group selected in the tree. An unmapped group also yields
        /// Guid.Empty, not null.
        /// </summary>
        private Guid? GetSelectedGroupId()
        {
            var selectedGroup = MainForm.GetSelectedGroup();
            if (selectedGroup == null)
            {
                return null;
            }

            var matchingPair = _guidToGroupMapping.FirstOrDefault(pw => pw.Value.Uuid == selectedGroup.Uuid);

            return matchingPair.Key;
        }

        /// <summary>
        /// Runs each time the entry context menu opens, so the favourite item's text matches the
        /// selected entry. Offline the item is hidden because changing favourites needs the server.
        /// </summary>
        private void EntryContextMenuOnOpening(object sender, CancelEventArgs cancelEventArgs)
        {
            // get currently selected creds
            var pwEntry = MainForm.GetSelectedEntry(false);
            if (pwEntry == null)
            {
                return;
            }
            if (_inOfflineMode)
            {
                _togglefavouriteMenuItem.Visible = false;
                return;
            }

            _togglefavouriteMenuItem.Visible = true;
            _togglefavouriteMenuItem.Text = EntryIsFavourite(pwEntry) ? RemoveFromFavouritesText : AddToFavouritesText;
        }

        /// <summary>
        /// The server is updated first, and the local favourites group only after that call
        /// succeeded, so a failure leaves both unchanged. id.ToString on the nullable gives the
        /// GUID text because HasValue was checked above.
        /// </summary>
        private void HandleToggleFavouriteButton(object sender, EventArgs e)
        {
            if (_eventsSuppressed)
            {
                return;
            }

            // don't update database if working offline.
            if (_offlineMode)
            {
                return;
            }

            var id = GetSelectedEntryId(sender);
            var pwEntry = MainForm.GetSelectedEntry(false);

            if (pwEntry == null || !id.HasValue)
            {
                return;
            }

            try
            {
                if (EntryIsFavourite(pwEntry))
                {
                    RestCallWrapper(() =>
                    {
                        _client.RemoveEntryFromFavourites(id.ToString());
                    });
                    _userFavouritesGroup.Entries.Remove(pwEntry);
                }
                else
                {
                    RestCallWrapper(() =>
                    {
                        _client.AddEntryToFavourites(id.ToString());
                    });
                    _userFavouritesGroup.Entries.Add(pwEntry);
                }
            }
            catch (Exception)
            {
                return;
            }

            // The view is redrawn only for entries whose contents the user may see.
            if (!CheckPermission(id.Value, HasViewEntryContentsAccess))
            {
                return;
            }

            MainForm.UpdateUI(true, null, true, null, true, null, true);
        }

        /// <summary>
        /// Determine if an entry is a favourite
        /// </summary>
        /// <param name="pe"></param>
        /// <returns></returns>
        private bool EntryIsFavourite(PwEntry pe)
        {
            // Membership is by reference in the favourites group, which CreateUserFavouritesFolder
            // fills with the tree's own PwEntry objects.
            return _userFavouritesGroup != null && _userFavouritesGroup.Entries.Contains(pe);
        }

        private void HandleHistoryButton(object sender, EventArgs e)
        {
            var itemGuid = GetSelectedEntryId(sender);
            if (itemGuid != null)
            {
                // The history page address is a plain concatenation of the admin root URL, the
                // path constant and the id; OpenUrl ignores it while disconnected.
                OpenUrl(_adminSiteRootUrl + CredentialHistoryDefaultPath + itemGuid.Value);
            }
        }

        private const string CredentialHistoryDefaultPath = "WebClient/Main?itemAction=CredentialHistory&itemId=";
        private const string GoToItemDefaultPath = "WebClient/Main?itemId=";

        /// <summary>
        /// Concatenates the root URL, GoToItemDefaultPath and the id without inserting a separator
        /// between them.
        /// </summary>
        private string GetLinkForId(Guid id)
        {
            return _adminSiteRootUrl + GoToItemDefaultPath + id;
        }

        private void HandleGoToEntryButton(object sender, EventArgs e)
        {
            var itemGuid = GetSelectedEntryId(sender);
            if (itemGuid != null)
            {
                OpenUrl(GetLinkForId(itemGuid.Value));
            }
        }

        private void HandleGoToGroupButton(object sender, EventArgs e)
        {
            var itemGuid = GetSelectedGroupId();
            if (itemGuid != null)
            {
                OpenUrl(GetLinkForId(itemGuid.Value));
            }
        }

        private void HandleCopyEntryLinkButton(object sender, EventArgs e)
        {
            var itemGuid = GetSelectedEntryId(sender);
            if (itemGuid != null)
            {
                // Uses the same address as Open in Web Client, but copies it to the clipboard
                // instead of opening it.
                ClipboardUtil.Copy(GetLinkForId(itemGuid.Value), false, false, null, null, MainForm.Handle);
            }
        }

        private void HandleCopyGroupLinkButton(object sender, EventArgs e)
        {
            var itemGuid = GetSelectedGroupId();
            if (itemGuid != null)
            {
                ClipboardUtil.Copy(GetLinkForId(itemGuid.Value), false, false, null, null, MainForm.Handle);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// On lock, the folder expand states are saved for the next rebuild, the access token is
        /// cleared so unlocking needs a new login, and every Password Server item except the admin
        /// site link is hidden.
        /// </summary>
        private void HandleFileLocking(object sender, EventArgs e)
        {
            StoreFolderExpandState(_rootGroup);

            _client.ClearToken(true);

            //hide all menu items here.
            ConnectToolStripButton.Visible = false;
            DisconnectToolStripButton.Visible = false;

            SetPasswordServerButtonState(true);
        }

        /// <summary>
        /// locked true hides each drop-down item whose text differs from GoToAdminSite; false shows
        /// them again. The foreach casts every drop-down item to ToolStripMenuItem, so every item
        /// in that list must be one.
        /// </summary>
        private void SetPasswordServerButtonState(bool locked)
        {
            foreach (ToolStripMenuItem item in PassServerButton.DropDownItems)
            {
                if (item.Text != GoToAdminSite)
                {
                    item.Visible = !locked;
                }
            }
        }

        /// <summary>
        /// Answers KeePass's credential check with a server login, reported through e.Success. If
        /// the server cannot be reached, or the login ends in offline mode, a valid cache is opened
        /// and e.Success stays false. After a successful login a database is created if none is
        /// open, the menu items return and the tree is reloaded.
        /// </summary>
        private void HandleCheckUsernamePassword(object sender, CheckUsernamePasswordEventArgs e)
        {
            log.Info("Checking Username and Password");
            try
            {
                // The offline request is reset to whether a cache is already loaded, so
                // ConnectToPasswordServer and the checks below see the current session type.
                _offlineMode = _inOfflineMode;
                e.Success = ConnectToPasswordServer();
            }
            catch (UnableToConnectException)
            {

                if (CanLoginOffline(out _))
                {
                    ConnectOffline();
                    SetPasswordServerButtonState(false);
                }
                return;
            }

            if (!e.Success)
            {
                if (_offlineMode)
                {
                    if (CanLoginOffline(out _))
                    {
                        ConnectOffline();
                        SetPasswordServerButtonState(false);
                    }
                }
                return;
            }

            // When no database is open, one is created so Refresh has a root group to fill.
            if (MainForm.DocumentManager.GetOpenDatabases().Count == 0)
            {
                CreateNewDatabase();
            }

            SetPasswordServerButtonState(false);

            Refresh();
        }

        private void HandleImportInitiated(object sender, EventArgs e)
        {
            // Suppression covers the whole import, so the adds KeePass makes while importing are
            // not each sent to the server; HandleImportCompleted uploads the result in one pass
            // and clears the flag on most paths.
            _eventsSuppressed = true;
        }

        private void HandleImportCompleted(object sender, MainForm.ImportCompletedEventArgs e)
        {
            //Copy current groups/entries to another dictionary in case we have to work
            //locally only. When we import, we don't know if it's going to an existing group
            //or a new group, so we will be pulling groups from both, depending on each
            //individual import item.
            var existingGroupMap = new Dictionary<Guid, PwGroup>(_guidToGroupMapping);
            var existingEntryMap = new Dictionary<Guid, PwEntry>(_guidToEntryMapping);
            // Validation walks the entries of each visited level and only the groups missing from
            // the snapshot. A non-empty result lets the user accept automatic renaming or abandon
            // the upload.
            var validationErrors = ValidateAllCredentials(e.TargetGroup, existingGroupMap, existingEntryMap);
            if (validationErrors.Any())
            {
                var form = new ImportValidationErrorForm();
                form.ShowDialog(validationErrors);
                if (form.DialogResult == DialogResult.OK)
                {
                    FixValidationErrors(validationErrors);
                }
                else
                {
                    // Abandoning reloads the tree from the server, so the imported items, which
                    // were never sent, disappear from view.
                    Refresh();
                    return;
                }
            }
            try
            {
                // Everything not in the snapshots is uploaded. The snapshots stay fixed while
                // DumpAllToServer adds the new ids to the live maps.
                DumpAllToServer(e.TargetGroup, existingGroupMap, existingEntryMap);
            }
            catch (PassManAuthException)
            {
                MessageBox.Show("Import error: Authentication was invalidated during import, import may not have completed successfully.  Locking workspace.");
                _eventsSuppressed = false;
                return;
            }
            catch (TrialLimitDuringDumpAllException) //if we get the trial limit exception the rest of the function will fail
            {
            }
            catch (InvalidAttachmentsException)
            {
                //the system already notifies the user so just continue to refresh
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import error: " + ex);
                log.Error("Error while dumping imported files to server. " + ex.Message);
            }

            // The view is redrawn whatever the outcome of the upload, and suppression is lifted
            // last.
            MainForm.UpdateUI(true, null, true, null, true, null, true);

            _eventsSuppressed = false;
        }

        /// <summary>
        /// Returns each offending entry or group with its message. Example: importing folder "a/b"
        /// that holds entry "x/y" yields two items, both with NameContainsSlash. Groups already
        /// known to the server are neither checked nor descended into, so existing server folders
        /// are never renamed here.
        /// </summary>
        private Dictionary<IStructureItem, string> ValidateAllCredentials(PwGroup parentGroup, IDictionary<Guid, PwGroup> existingGroupMap, IDictionary<Guid, PwEntry> existingEntryMap)
        {
            var validationErrors = new Dictionary<IStructureItem, string>();
            foreach (var entry in parentGroup.Entries)
            {
                var name = entry.Strings.ReadSafe("Title");
                if (Regex.IsMatch(name, InvalidRegexPattern))
                {
                    log.Error("Import error: Entry {0}/{1} has name containing '/' character.", entry.ParentGroup.GetFullPath("/", true), name);
                    validationErrors.Add(entry, NameContainsSlash);
                }
            }

            foreach (var group in parentGroup.Groups)
            {
                if (!existingGroupMap.ContainsKey(new Guid(group.Uuid.UuidBytes)))
                {
                    if (String.IsNullOrEmpty(group.Name))
                    {
                        log.Error("Import error: Folder {0} has a null or empty name.", group.GetFullPath("/", true));
                        validationErrors.Add(group, FolderNameIsEmpty);
                    }
                    if (Regex.IsMatch(group.Name, InvalidRegexPattern))
                    {
                        log.Error("Import error: Folder {0} has name containing '/' character.", group.GetFullPath("/", true));
                        validationErrors.Add(group, NameContainsSlash);
                    }

                    // Each child's results are merged into a new dictionary; a group is visited
                    // only once, so its key appears once.
                    validationErrors = validationErrors.Concat(ValidateAllCredentials(group, existingGroupMap, existingEntryMap)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
            }
            return validationErrors;
        }

        /// <summary>
        /// Applies the changes the messages announce: an empty folder name becomes
        /// UnnamedFolderDefault, and every '/' in a folder name or entry title becomes a backslash.
        /// Example: "a/b/c" becomes "a\b\c".
        /// </summary>
        private void FixValidationErrors(Dictionary<IStructureItem, string> validationErrors)
        {
            foreach (var pair in validationErrors)
            {
                if (pair.Key is PwGroup)
                {
                    PwGroup group = pair.Key as PwGroup;

                    if (String.IsNullOrEmpty(group.Name))
                    {
                        group.Name = UnnamedFolderDefault;
                    }
                    else
                    {
                        group.Name = Regex.Replace(group.Name, InvalidRegexPattern, "\\");
                    }
                }
                else if (pair.Key is PwEntry)
                {
                    PwEntry entry = pair.Key as PwEntry;
                    string title = entry.Strings.ReadSafe("Title");
                    title = Regex.Replace(title, InvalidRegexPattern, "\\");
                    // The title is written with the database's title memory-protection setting, as
                    // CopySCredentialToPwEntry writes titles.
                    entry.Strings.Set(PwDefs.TitleField, new ProtectedString(_pwDb.MemoryProtection.ProtectTitle, title));
                }
            }
        }

        /// <summary>
        /// Asks the server for its attachment settings on every call, even for an empty list. With
        /// attachments present, AttachmentsAllowed must read "true" in any letter case, and each
        /// file must fit AttachmentSizeMB megabytes. The first violation shows a message, reloads
        /// the tree and throws InvalidAttachmentsException. Example: AttachmentSizeMB 5 allows up
        /// to 5 * 1024 * 1024 = 5,242,880 bytes per file.
        /// </summary>
        private void ValidateServerAttachments(IList<SAttachment> sAttachments)
        {
            string attachmentData = null;
            RestCallWrapper(() =>
            {
                attachmentData = _client.ValidateAttachments();
            });

            var jsonValues = JsonSerializer.Deserialize<Dictionary<string, object>>(attachmentData);
            if (sAttachments.Count > 0)
            {
                if (jsonValues["AttachmentsAllowed"].ToString().ToLower() != "true")
                {
                    MessageBox.Show("Attachments are not permitted. Please remove them and try again or contact an administrator to enable them.", "Invalid Attachments Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Refresh();
                    throw new InvalidAttachmentsException();
                }
                foreach (var a in sAttachments)
                {
                    var maxAttachmentSizeMB = Convert.ToInt64(jsonValues["AttachmentSizeMB"].ToString());
                    if (a.FileData.Length > maxAttachmentSizeMB * 1024 * 1024)
                    {
                        MessageBox.Show($"Attachments found that exceed maximum allowable size of {maxAttachmentSizeMB}MB. Please remove them and try again.", "Invalid Attachments Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Refresh();
                        throw new InvalidAttachmentsException();
                    }
                }
            }

        }

        /// <summary>
        /// Uploads local groups and entries missing from the given maps in two passes. The tree
        /// walk builds a list of actions and checks attachments as it goes; only then are the
        /// actions run in walk order, so an attachment problem stops the upload before anything is
        /// sent. A final Refresh reloads the tree from the server.
        /// </summary>
        private void DumpAllToServer(PwGroup parentGroup, IDictionary<Guid, PwGroup> existingGroupMap, IDictionary<Guid, PwEntry> existingEntryMap)
        {
            var uiUpdateQueue = new List<Action>();
            _DumpAllToServer(parentGroup, existingGroupMap, existingEntryMap, ref uiUpdateQueue);
            uiUpdateQueue.ForEach(a => a());
            Refresh();
        }

        /// <summary>
        /// Walks parentGroup recursively and appends one action per new entry and per new group to
        /// execList. Each action fills its captured entryId or groupId from the server call, uses
        /// it as the mapping key, and gives the new item a copy of the parent folder's flags. A
        /// group's own action is queued before the items inside it.
        /// </summary>
        private void _DumpAllToServer(PwGroup parentGroup, IDictionary<Guid, PwGroup> existingGroupMap, IDictionary<Guid, PwEntry> existingEntryMap, ref List<Action> execList)
        {
            // don't update database if working offline.
            if (_offlineMode)
            {
                return;
            }
            log.Info("Dumping All To Server");

            foreach (var pwEntry in parentGroup.Entries)
            {
                // Entries already known to the server are skipped by id; known groups are still
                // descended into, so new items inside them are found.
                if (existingEntryMap.ContainsKey(new Guid(pwEntry.Uuid.UuidBytes)))
                {
                    continue;
                }
                var sCredential = CopyPwEntryToSCredential(pwEntry);
                var sAttachments = CopyPwEntryToAttachmentList(pwEntry);
                var entryId = Guid.Empty;

                // This runs during the walk, not inside the queued action, so invalid attachments
                // stop the upload before any call is made.
                ValidateServerAttachments(sAttachments);

                execList.Add(() =>
                {
                    RestCallWrapper(() =>
                    {

                        entryId = _client.AddCredential(sCredential);
                    });

                    if (sAttachments.Count > 0)
                    {
                        RestCallWrapper(() =>
                        {
                            _client.UpdateAttachments(entryId, sAttachments);
                        });
                    }

                    _guidToEntryMapping.Add(entryId, pwEntry);

                    // The parent's flags are looked up by the parent's local id. For a parent
                    // created in this same run, its queued action, which comes earlier in the
                    // list, registered flags under that id.
                    var pgPermissions = GetItemMetaInformation(new Guid(parentGroup.Uuid.UuidBytes));
                    var peMI = CreateItemMetaInformation(new Guid(pwEntry.Uuid.UuidBytes));
                    foreach (var i in pgPermissions)
                    {
                        peMI.Add(i.Key, i.Value);
                    }
                });
            }

            foreach (var pwGroup in parentGroup.Groups)
            {
                if (!existingGroupMap.ContainsKey(new Guid(pwGroup.Uuid.UuidBytes)))
                {
                    var sCredentialGroup = CopyPwGroupToSCredentialGroup(pwGroup, pwGroup.ParentGroup);
                    var groupId = Guid.Empty;

                    execList.Add(() =>
                    {
                        RestCallWrapper(() =>
                        {
                            groupId = _client.AddCredentialGroup(sCredentialGroup);
                        });

                        _guidToGroupMapping.Add(groupId, pwGroup);
                        var pgPermissions = GetItemMetaInformation(new Guid(parentGroup.Uuid.UuidBytes));
                        Dictionary<string, bool> groupPermissions = CreateItemMetaInformation(new Guid(pwGroup.Uuid.UuidBytes));
                        foreach (var i in pgPermissions)
                        {
                            groupPermissions.Add(i.Key, i.Value);
                        }
                    });
                }
                _DumpAllToServer(pwGroup, existingGroupMap, existingEntryMap, ref execList);
            }
        }

        /// <summary>
        /// Only logs the touch; folder property changes reach the server through
        /// HandleGroupChanged.
        /// </summary>
        private void HandleGroupTouched(object sender, ObjectTouchedEventArgs e)
        {
            PwGroup pwGroup = (PwGroup)e.Object;
            DebugPrint("HandleGroupTouched " + pwGroup.Name + " Modified=" + e.Modified);
            log.Debug("HandleGroupTouched " + pwGroup.Name + " Modified=" + e.Modified);
        }

        /// <summary>
        /// Saves the expand states before reloading, so the rebuilt tree reopens the same folders.
        /// The reload runs only when online, not suppressed, and not asked to reopen the database.
        /// </summary>
        private void HandleRefreshClicked(object sender, RefreshClickedEventArgs e)
        {
            StoreFolderExpandState(_rootGroup);

            try
            {
                if (_connectedToServer && !_eventsSuppressed && !e.reopenDatabase)
                {
                    Refresh();
                }
            }
            catch (PassManAuthException authE)
            {
                // An authentication exception whose text mentions a lost connection switches to
                // the cache; the message is shown in both cases.
                if (authE.Message.Contains("Unable to connect"))
                {
                    ConnectOffline();
                }
                DisplayPassManAuthException(authE);
            }
            catch (Exception ex)
            {
                log.Error("HandleRefreshClicked exception: " + ex);
                DebugPrint("HandleRefreshClicked exception: " + ex);
                MessageBox.Show("HandleRefreshClicked exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors drag-and-drop moves of entries and folders on the server. After a move is sent,
        /// the object's id goes into _suppressNextRemoveAddOnObjectGuid, so the list events of the
        /// local move are not sent again as a delete and a create. Copies need nothing here,
        /// because the copy arrives later as an ordinary add event.
        /// </summary>
        private void HandleDragAndDrop(object sender, DragAndDropEventArgs e)
        {
            try
            {
                if (!_connectedToServer || _eventsSuppressed)
                {
                    return;
                }

                log.Debug("HandleDrapAndDrop...");
                DebugPrint("HandleDragAndDrop...");

                switch (e.ChangeType)
                {
                    case DragAndDropEventArgs.DragAndDropChangeType.MoveEntry:
                        {
                            if (!(e.SourceObject is PwEntry entry))
                            {
                                log.Debug("Entry null. Ignoring DragAndDrop.");
                                DebugPrint("Entry null. Ignoring DragAndDrop.");
                                return;
                            }

                            if (e.DestinationGroup == null)
                            {
                                log.Debug("Destination entry null. Ignoring DragAndDrop");
                                DebugPrint("Destination entry null. Ignoring DragAndDrop.");
                                return;
                            }

                            if (entry.ParentGroup != null && entry.ParentGroup.Uuid == e.DestinationGroup.Uuid)
                            {
                                log.Debug("Source and destination groups are identical. Ignoring DragAndDrop.");
                                DebugPrint("Source and destination groups are identical. Ignoring DragAndDrop.");
                                return;
                            }

                            // The move is sent as a full credential update with only the folder
                            // changed. Password is set to null so the update cannot overwrite the
                            // server's password with the blank local one.
                            SCredential sCredential = CopyPwEntryToSCredential(entry);
                            sCredential.Password = null;

                            try
                            {
                                string usageComment = null;
                                if (CheckCommentRequirement(new Guid(entry.Uuid.UuidBytes), CommentActions.MoveEntries))
                                {
                                    usageComment = GetUsageComment();
                                    if (usageComment == "")
                                    {
                                        log.Debug("User cannot move entries submitting a usage comment.");
                                        throw new Exception("User cannot move entries without submitting a usage comment");
                                    }
                                }

                                sCredential.GroupId = new Guid(e.DestinationGroup.Uuid.UuidBytes);

                                // After e.Suppress is set, returning false lets HandleWebException
                                // show its message, reload the tree and rethrow; the catch below
                                // then turns that into a quiet return.
                                ExceptionHandlerType exceptionHandler = exception =>
                                {
                                    e.Suppress = true; //Prevent KeePass from performing it's exception handling to avoid redundant calls to the server.
                                    return false; //Prevent RestCallWrapper from continuing after this exception handler.
                                };
                                log.Info("Updating Moved Entry from drag and drop");
                                RestCallWrapper(() =>
                                {
                                    _client.UpdateCredential(sCredential, usageComment);
                                }, exceptionHandler);
                            }
                            catch (WebException ex)
                            {
                                log.Error("Unhandled webexception encountered: " + ex.Message);
                                return;
                            }
                            // Set only after the server accepted the move; the early returns above
                            // leave it unchanged.
                            _suppressNextRemoveAddOnObjectGuid = new Guid(entry.Uuid.UuidBytes);

                            log.Debug("Group " + entry.Strings.ReadSafe(PwDefs.TitleField) + " moved to " + e.DestinationGroup.Name);
                            DebugPrint("Group " + entry.Strings.ReadSafe(PwDefs.TitleField) + " moved to " + e.DestinationGroup.Name);

                            break;
                        }

                    case DragAndDropEventArgs.DragAndDropChangeType.MoveGroup:
                        {
                            if (!(e.SourceObject is PwGroup group))
                            {
                                log.Debug("Group null. Ignoring DragAndDrop");
                                DebugPrint("Group null. Ignoring DragAndDrop.");
                                return;
                            }

                            if (e.DestinationGroup == null)
                            {
                                log.Debug("Destination group null. Ignoring DragAndDrop.");
                                DebugPrint("Destination group null. Ignoring DragAndDrop.");
                                return;
                            }
                            var id = new Guid(group.Uuid.UuidBytes);
                            if (group.ParentGroup != null && group.ParentGroup.Uuid == e.DestinationGroup.Uuid)
                            {
                                log.Debug("Source and destination groups are identical. Ignoring DragAndDrop.");
                                DebugPrint("Source and destination groups are identical. Ignoring DragAndDrop.");
                                // Dropping a folder on its own parent still sets the id, so any
                                // list events from that move are ignored.
                                _suppressNextRemoveAddOnObjectGuid = id;
                                return;
                            }
                            var sCredentialGroup = CopyPwGroupToSCredentialGroup(group, e.DestinationGroup);
                            try
                            {
                                string usageComment = null;
                                if (CheckCommentRequirement(id, CommentActions.MoveFolders))
                                {
                                    usageComment = GetUsageComment();
                                    if (usageComment == "")
                                    {
                                        log.Debug("User cannot move folders without submitting a usage comment.");
                                        throw new Exception("User cannot move folders without submitting a usage comment");
                                    }
                                }

                                ExceptionHandlerType exceptionHandler = exception =>
                                {
                                    e.Suppress = true; //Prevent KeePass from performing it's exception handling to avoid redundant calls to the server.
                                    return false; //Prevent RestCallWrapper from continuing after this exception handler.
                                };
                                log.Info("Updating moved group from drag and drop");
                                RestCallWrapper(() =>
                                {
                                    _client.UpdateCredentialGroup(sCredentialGroup, usageComment);
                                }, exceptionHandler);
                            }
                            catch (WebException ex)
                            {
                                log.Error("Unhandled webexception encountered: " + ex.Message);
                                return;
                            }
                            finally
                            {
                                // Set in finally, so even a refused or failed folder move marks
                                // the id, and the next add event for that folder is skipped.
                                _suppressNextRemoveAddOnObjectGuid = id;
                            }
                            log.Debug("Group " + group.Name + " moved to " + e.DestinationGroup.Name);
                            DebugPrint("Group " + group.Name + " moved to " + e.DestinationGroup.Name);

                            break;
                        }

                    case DragAndDropEventArgs.DragAndDropChangeType.CopyEntry:
                        {
                            log.Debug("DragAndDrop Copy Requested.");
                            DebugPrint("DragAndDrop Copy Requested. (the following Add Entry call will create the new entry)");
                            var entry = e.SourceObject as PwEntry;

                            // Copying an entry into its own folder gets a delayed redraw. A pool
                            // thread waits 50 ms and then marshals UpdateUI to the UI thread with
                            // Invoke, so the redraw is queued behind the current event handling.
                            if (entry != null && entry.ParentGroup != null && e.DestinationGroup != null && entry.ParentGroup.Uuid == e.DestinationGroup.Uuid)
                            {
                                ThreadPool.QueueUserWorkItem(state =>
                                    {
                                        Thread.Sleep(50);
                                        MainForm.Invoke(new Action(() =>
                                        {
                                            MainForm.UpdateUI(false, null, true, entry.ParentGroup, true, entry.ParentGroup, true);
                                        }));
                                    });
                            }
                            break;
                        }
                    case DragAndDropEventArgs.DragAndDropChangeType.CopyGroup:
                        DebugPrint("DragAndDrop Copy Requested. (the following Add Group call will create the new group)");
                        break;
                }

                log.Debug("HandleDragAndDrop completed.");
                DebugPrint("HandleDragAndDrop completed.");
            }
            catch (PassManAuthException)
            {
                //Rest wrapper throws PassManAuthException after it logs the user out.
            }
            catch (Exception ex)
            {
                DebugPrint("HandleDragAndDrop exception: " + ex);
                if (ex.Message.Contains("Unable to connect"))
                {
                    ConnectOffline();
                }
                else
                {
                    // Messages about a missing usage comment are shown to the user before being
                    // rethrown; other errors are only logged and rethrown.
                    if (ex.Message.Contains("usage comment"))
                    {
                        MessageBox.Show(ex.Message);
                        throw;
                    }
                    log.Error("HandleDragAndDrop exception: " + ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends a full update when KeePass reports an entry as modified while online; touches
        /// without a modification are ignored. A lost connection switches to the cache instead of
        /// failing.
        /// </summary>
        private void HandleEntryTouched(object sender, ObjectTouchedEventArgs e)
        {
            try
            {
                if (!_connectedToServer || _eventsSuppressed)
                {
                    return;
                }

                PwEntry pwEntry = (PwEntry)e.Object;
                DebugPrint("HandleEntryTouched... " + pwEntry.Strings.ReadSafe(PwDefs.TitleField) + " Modified=" + e.Modified);

                if (!e.Modified)
                {
                    return;
                }

                FullEntryUpdate(pwEntry);
            }
            catch (PassManAuthException)
            {
                //RestCallWrapper will handle it
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Unable to connect"))
                {
                    log.Debug("Cannot connect to server, tring offline mode.");
                    DebugPrint("Can't Connect to server, trying offline mode");
                    ConnectOffline();
                }
                else
                {
                    log.Error("HandleEntryTouched exception: " + ex);
                    DebugPrint("HandleEntryTouched exception: " + ex);
                    throw;
                }
            }
            DebugPrint("HandleEntryTouched completed.");
        }

        /// <summary>
        /// Of the string changes, only direct SetString changes to the user name or password send a
        /// full update here; a ReplaceAllStrings change returns early and is left to the touch
        /// event that follows it.
        /// </summary>
        private void HandleStringChanged(object sender, StringChangedEventArgs e)
        {
            try
            {
                if (!_connectedToServer || _eventsSuppressed)
                {
                    return;
                }

                // Entries whose parent group is unknown to the server, such as pasted copies not
                // yet in a mapped folder, are ignored.
                if (e.Entry.ParentGroup != null &&
                    !_guidToGroupMapping.ContainsKey(new Guid(e.Entry.ParentGroup.Uuid.UuidBytes)))
                {
                    DebugPrint("I have not seen this parent group before. Where did you get this group from? Ignoring this event. (it is probably ok) (probably due to PasteEntries)");
                    return;
                }

                DebugPrint("HandleStringChanged... " + StringChangedEventInfo(e));
                if (e.ChangeType == StringChangedEventArgs.ProtectedStringChangeType.ReplaceAllStrings)
                {
                    DebugPrint(
                        "ReplaceAllStrings is usually followed by a EntryTouched so delay entry save until then.");
                    return;
                }

                if ((e.ChangeType == StringChangedEventArgs.ProtectedStringChangeType.SetString && (e.FieldName == PwDefs.UserNameField || e.FieldName == PwDefs.PasswordField)) ||
                    (e.ChangeType == StringChangedEventArgs.ProtectedStringChangeType.ReplaceAllStrings))
                {
                    FullEntryUpdate(e.Entry);
                }

                log.Debug("HandleStringChanged completed");
                DebugPrint("HandleStringChanged completed.");
            }
            catch (Exception ex)
            {
                log.Error("HandleStringChanged exception: " + ex);
                DebugPrint("HandleStringChanged exception: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Pushes one entry's fields and attachments to the server. The credential is fetched
        /// first, which fails for users without view access, and the server attachments are loaded
        /// so that existing attachment ids are kept. Then modify access is checked, a usage comment
        /// is asked for if required, attachments are validated, and the credential and attachments
        /// are sent. Failures that should keep the edit dialog open set its ServerSaveError flag.
        /// </summary>
        private void FullEntryUpdate(PwEntry entry)
        {
            if (entry == null)
            {
                log.Debug("Null entry. Ignoring event.");
                DebugPrint("Null entry. Ignoring event.");
                return;
            }

            var entryId = new Guid(entry.Uuid.UuidBytes);
            if (!_guidToEntryMapping.ContainsKey(entryId))
            {
                log.Debug("Entry is orphaned so it only exists locally. Ignoring event.");
                DebugPrint("Entry is orphaned so it only exists locally. Ignoring event.");
                return;
            }

            //Check to make sure the user has permission to modify the entry.
            try
            {
                RestCallWrapper(() =>
                {
                    _client.GetCredential(entryId);
                });
                RestCallWrapper(() =>
                {
                    OnlineAttachmentCache = _client.GetAttachments(entryId);
                });

            }
            catch (WebException)
            {
                //The user shouldn't be able to modify the entry because the permissions
                //were checked. This prevents the "an error occurred while saving, retry?"
                //when the user does not have view entry permissions.
                var form = Application.OpenForms.OfType<PwEntryForm>().SingleOrDefault();
                if (form != null)
                {
                    form.ServerSaveError = true;
                }


                _eventsSuppressed = false;
                log.Debug("User does not have access to modify this entry because he did not have View Entry permissions");
                MessageBox.Show("User does not have access to modify this entry.");
                return;
            }
            catch (Exception)
            {
                _eventsSuppressed = false;
                return;
            }

            // Uses the modify flag stored when the tree was built; entries without flags are
            // allowed by CheckPermission's default.
            if (!CheckPermission(entryId, HasModifyEntriesAccess))
            {
                log.Debug("User does not have access to modify this entry");
                MessageBox.Show("User does not have access to modify this entry.");
                return;
            }

            // Set before the entry is read, so the string reads below do not trigger
            // HandleStringRead; each exit from here on resets it.
            _eventsSuppressed = true;

            log.Info("Updating Credential");

            var sCredential = CopyPwEntryToSCredential(entry);
            var sAttachments = CopyPwEntryToAttachmentList(entry);

            try
            {
                string usageComment = null;
                if (CheckCommentRequirement(new Guid(entry.Uuid.UuidBytes), CommentActions.ModifyEntries))
                {
                    usageComment = GetUsageComment();
                }

                // Runs after the comment prompt. An InvalidAttachmentsException lands in the
                // general catch below, so nothing is sent.
                ValidateServerAttachments(sAttachments);

                RestCallWrapper(() =>
                {
                    _client.UpdateCredential(sCredential, usageComment);
                });

                // The attachment list is sent on every update, including an empty one.
                RestCallWrapper(() =>
                {
                _client.UpdateAttachments(sCredential.Id, sAttachments);
                });
            }
            catch (WebException)
            {
                //the system already notifies the user so just continue to refresh
                //Setting serversaveerror to true prevents KeePass from reporting
                //the redundant "an error occurred while saving, retry?".
                var form = Application.OpenForms.OfType<PwEntryForm>().SingleOrDefault();
                if (form != null)
                {
                    form.ServerSaveError = true;
                }
                _eventsSuppressed = false;
            }
            catch (Exception)
            {
                //Because we are enforcing the PasswordRequired operation here, the user can
                //enter nothing. KeePass will send the error "Do you wish to try to save again?" if this occurs, and you can
                //just keep cancelling out of that, but the password won't be changed. This is consistent with web client behavior.
                _eventsSuppressed = false;
                return;
            }

            _eventsSuppressed = false;
        }

        /// <summary>
        /// Builds a debug summary of a string change. The reads are suppressed, so reading the
        /// changed field, which may be the password, does not make HandleStringRead fetch it from
        /// the server.
        /// </summary>
        private string StringChangedEventInfo(StringChangedEventArgs e)
        {
            _eventsSuppressed = true;
            var title = e.Entry.Strings.ReadSafe(PwDefs.TitleField);
            var value = "";
            if (e.FieldName != null)
            {
                value = e.Entry.Strings.ReadSafe(e.FieldName);
            }

            Guid credentialId = new Guid(e.Entry.Uuid.UuidBytes);
            var parent = e.Entry != null && e.Entry.ParentGroup != null ? e.Entry.ParentGroup.Name : "";
            _eventsSuppressed = false;
            // The new value is shown only for SetString and SetProtectedString changes, and the
            // field name only when a value is shown or for DeleteString.
            string newValue = e.ChangeType == StringChangedEventArgs.ProtectedStringChangeType.SetString ? " newValue=" + e.NewValue : (e.ChangeType == StringChangedEventArgs.ProtectedStringChangeType.SetProtectedString ? " newValue=" + e.String.ReadString() : "");
            string fieldName = (!string.IsNullOrEmpty(newValue) || (e.ChangeType == StringChangedEventArgs.ProtectedStringChangeType.DeleteString)) ? " fieldName=" + e.FieldName : "";
            string summary =
                "group=" + parent +
                " title=" + title +
                " id=" + credentialId +
                fieldName +
                newValue +
                " changeType=" + e.ChangeType
            ;

            return summary;
        }

        /// <summary>
        /// prompts the user for their usage comment before updating their credentials
        /// </summary>
        private string GetUsageComment()
        {
            UsageCommentForm commentForm = new UsageCommentForm();
            commentForm.ShowDialog();
            // Cancel gives an empty string, as does OK with an empty box. Callers treat "" as a
            // refused comment, while null in their own variables means no comment was needed.
            if (commentForm.DialogResult == DialogResult.Cancel)
            {
                return "";
            }
            return commentForm.UsageCommentText.Text;
        }

        /// <summary>
        /// Triggers whenever a password Read from the data store
        /// </summary>
        private void HandleStringRead(object sender, StringReadEventArgs e)
        {
            try
            {
                // Offline branch, for password reads outside suppression: the user is warned when
                // the entry's stored permission forbids seeing the password. Within an edit
                // dialog's loading window only the first such read is checked. No server call
                // happens on this path.
                if (_offlineMode && e.FieldName == PwDefs.PasswordField && !_eventsSuppressed)
                {
                    if (IsEditDialogLoading)
                    {
                        _editDialogPasswordFetchCount++;
                        if (_editDialogPasswordFetchCount > 1)
                        {
                            DebugPrint("Skipping second duplicate, unnecessary password fetch on edit-dialog load.");
                            return;
                        }
                    }

                    if (!CheckViewEntryPasswordPermission(e.Entry.CustomData))
                    {
                        MessageBox.Show("User does not have access to view or copy password, data will be invalid");
                    }
                }

                // Online processing continues only when connected and not suppressed; offline
                // sessions always stop here.
                if (!_connectedToServer || _eventsSuppressed)
                {
                    return;
                }

                if (e.Entry == null)
                {
                    DebugPrint("Null entry. Ignoring event.");
                    log.Debug("Null entry. Ignoring event.");
                    return;
                }

                DebugPrint("HandleStringRead... " + StringReadEventInfo(e));

                var entryId = new Guid(e.Entry.Uuid.UuidBytes);

                // Entries created locally and not yet on the server have no mapping and keep their
                // local password.
                if (!_guidToEntryMapping.ContainsKey(entryId))
                {
                    log.Debug("Entry is orphaned so it only exists locally. Ignoring event.");
                    DebugPrint("Entry is orphaned so it only exists locally. Ignoring event.");
                    return;
                }

                if (e.FieldName == PwDefs.PasswordField)
                {
                    log.Trace("Password Read - StackTrace:\n{0}", new StackTrace().ToString());
                    var pw = e.Entry.Strings.GetSafe(PwDefs.PasswordField);

                    //disallow user to update or see the item in case they lack the permissions.
                    if (IsEditDialogLoading)
                    {
                        // While an edit dialog is loading, lacking view-contents access aborts the
                        // read with AccessDeniedException after a message.
                        if (!CheckPermission(entryId, HasViewEntryContentsAccess))
                        {
                            log.Debug("User does not have access to view this entry. ID: " + entryId);
                            MessageBox.Show("User does not have access to view this entry.");
                            DebugPrint("HandleStringRead completed.");
                            throw new AccessDeniedException();
                        }

                        // Only the first password read within the loading window goes to the
                        // server; later reads in that window return early.
                        _editDialogPasswordFetchCount++;
                        if (_editDialogPasswordFetchCount > 1)
                        {
                            DebugPrint("Skipping second duplicate, unnecessary password fetch on edit-dialog load.");
                            return;
                        }
                    }

                    log.Info("Getting Password for: " + entryId);

                    string rPassword = "";

                    try
                    {
                        // A required usage comment must not be empty; it is sent along with the
                        // password request.
                        if (CheckCommentRequirement(entryId, CommentActions.ViewEntryPassword))
                        {
                            var usageComment = GetUsageComment();
                            DebugPrint("UsageComment: " + usageComment);

                            if (usageComment == "")
                            {
                                log.Debug("User cannot copy or view this password without submitting a usage comment. ID: " + entryId);
                                MessageBox.Show("User cannot copy or view this password without submitting a usage comment.  Data copied will not be valid and password will not be revealed.");
                                DebugPrint("HandleStringRead completed.");
                                throw new AccessDeniedException();
                            }

                            RestCallWrapper(() =>
                            {
                                rPassword = _client.GetCredentialPassword(entryId, usageComment);
                            });
                        }
                        else
                        {
                            RestCallWrapper(() =>
                            {
                                rPassword = _client.GetCredentialPassword(entryId, null);
                            });
                        }

                        // Setting PasswordRetrieved lets CopyPwEntryToSCredential include this
                        // password in later updates; until it is set, updates leave the server
                        // password untouched.
                        var entryPermissions = GetItemMetaInformation(entryId) ?? CreateItemMetaInformation(entryId);

                        if (!entryPermissions.ContainsKey(PasswordRetrieved))
                        {
                            entryPermissions.Add(PasswordRetrieved, value: true);
                        }
                    }
                    catch (WebException ex)
                    {
                        // A web error leaves rPassword empty. RestCallWrapper has already shown
                        // the message and reloaded the tree.
                        log.Error("Unhandled webexception encountered: " + ex.Message);
                    }

                    // Checked after the fetch: a user without password-view permission gets an
                    // exception, and the fetched value is not stored in the entry.
                    if (!CheckViewEntryPasswordPermission(e.Entry.CustomData))
                    {
                        throw new AccessDeniedException();
                    }

                    DebugPrint("GetPassword: " + rPassword);
                    // Writing the fetched value is suppressed, so it is not taken for a user
                    // change and sent back to the server.
                    _eventsSuppressed = true;
                    pw.SetString(rPassword ?? "");
                    _eventsSuppressed = false;
                }

                DebugPrint("HandleStringRead completed.");
            }
            catch (PassManAuthException authEx)
            {
                if (authEx.Message.Contains("Unable to connect"))
                {
                    log.Debug("Unable to connect to read string, trying to connect offline.");
                    ConnectOffline();
                }
                else
                {
                    DisplayPassManAuthException(authEx);
                }
            }
            catch (JsonException jex)
            {
                // A JSON error naming '<' means the response began with markup instead of JSON.
                // This case is handled as a timed-out proxy session rather than rethrown.
                if (jex.Message.Contains("'<'"))
                {
                    log.Debug("Unable to connect to read string, invalid json value, trying to connect offline.");
                    ConnectOfflineForProxyTimeout();
                }
                else
                {
                    log.Error("HandleStringRead exception: " + jex);
                    throw;
                }
            }
            catch (Exception ex)
            {
                DebugPrint("HandleStringRead exception: " + ex);
                if (ex.Message.Contains("Unable to connect"))
                {
                    log.Debug("Unable to connect to read string, trying to connect offline.");
                    ConnectOffline();
                }
                else
                {
                    log.Error("HandleStringRead exception: " + ex);
                    throw;
                }
            }
        }

        private string StringReadEventInfo(StringReadEventArgs e)
        {
            // Suppression keeps the title read from re-entering HandleStringRead.
            _eventsSuppressed = true;
            var title = e.Entry.Strings.ReadSafe(PwDefs.TitleField);
            Guid credentialId = new Guid(e.Entry.Uuid.UuidBytes);
            var parent = e.Entry != null && e.Entry.ParentGroup != null ? e.Entry.ParentGroup.Name : "";
            _eventsSuppressed = false;
            string summary =
                "group=" + parent +
                " title=" + title +
                " id=" + credentialId +
                " fieldName=" + e.FieldName;
            return summary;

        }

        /// <summary>
        /// Executes when the password database list changes. Exceutes on both an add or remove.
        /// </summary>
        /// <param name="sender">The object passed the event.</param>
        /// <param name="e">The event arguments.</param>
        private void HandleEntryListChanged(object sender, PwObjectListChangedEventArgs e)
        {
            // Mirrors entry adds and removes on the server. An add creates the credential and its
            // attachments, takes the server id if it differs, marks password view as allowed and
            // copies the folder's flags. A remove asks the server whether archive or delete is
            // allowed, lets the user choose in DeletionForm and sends the choice. Cancelling or
            // lacking permission reloads the tree, so the entry reappears.
            try
            {
                if (!_connectedToServer || _eventsSuppressed)
                {
                    return;
                }

                log.Debug("HandleEntryListChanged...");
                DebugPrint("HandleEntryListChanged...");

                PwEntry entry = (PwEntry)e.ObjectChanged;
                if (entry == null)
                {
                    log.Debug("Null entry. Ignoring event.");
                    DebugPrint("Null entry. Ignoring event.");
                    return;
                }

                if (entry.ParentGroup == null)
                {
                    log.Debug("Parentless entry. Ignoring event.");
                    DebugPrint("Parentless entry. Ignoring event.");
                    return;
                }

                // The plug-in itself is an accepted sender, because HandleGroupListChanged replays
                // the entries of a new folder with this as sender.
                if (!(sender is PwGroup || sender is PasswordServerPluginExt))
                {
                    log.Debug("Sender is not PwGroup. Ignoring event.");
                    DebugPrint("Sender is not PwGroup. Ignoring event.");
                    return;
                }

                // Entries listed in a group whose name starts with "Search Results", other than
                // their real parent, are only being shown there and are not created on the server.
                if (entry.ParentGroup != sender && sender is PwGroup && ((PwGroup)sender).Name.StartsWith("Search Results"))
                {
                    DebugPrint("Search Results Group not a real group so not sent to server.");
                    return;
                }

                if (sender is PwGroup && !_guidToGroupMapping.ContainsKey(new Guid((sender as PwGroup).Uuid.UuidBytes)))
                {
                    DebugPrint("I have not seen this group before. It appears to be a temporary group used by KeePass. Ignoring this event. (it is probably ok)");
                    return;
                }

                // item added
                if (e.ChangeType == PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectAdded)//This is where a new object gets added.
                {
                    var childGuid = new Guid(entry.Uuid.UuidBytes);
                    // A move already sent by HandleDragAndDrop arrives here as an add; it is
                    // skipped once and the marker is cleared.
                    if (childGuid == _suppressNextRemoveAddOnObjectGuid)
                    {
                        _suppressNextRemoveAddOnObjectGuid = Guid.Empty;
                        return;
                    }

                    _eventsSuppressed = true;
                    var title = entry.Strings.ReadSafe("Title");
                    _eventsSuppressed = false;


                    // The new credential is filed under e.Parent, the group the event reports,
                    // rather than under whatever ParentGroup currently says.
                    var sCredential = CopyPwEntryToSCredential(entry, new Guid(e.Parent.Uuid.UuidBytes));//Create a new credential in the server based on the parent group

                    var sAttachments = CopyPwEntryToAttachmentList(entry);

                    var parentUuid = new Guid(entry.ParentGroup.Uuid.UuidBytes);

                    // When the entry's parent is an unmapped, non-virtual top-level group, the
                    // sender group is used instead if the server knows it; otherwise the add is
                    // dropped.
                    if (entry.ParentGroup != null && !_guidToGroupMapping.ContainsKey(parentUuid) && !entry.ParentGroup.IsVirtual && entry.ParentGroup.ParentGroup == null)
                    {
                        //this is a hack fix to avoid the occasional parentgroup not existing error caused by out of sync external file changes which refreshes the folder structure
                        //but does not setup the parent groups properly
                        var possibleParent = sender as PwGroup;
                        if (possibleParent != null && _guidToGroupMapping.ContainsKey(new Guid(possibleParent.Uuid.UuidBytes)))
                        {
                            parentUuid = new Guid(possibleParent.Uuid.UuidBytes);
                            sCredential.GroupId = parentUuid;
                        }
                        else
                        {
                            DebugPrint("I have not seen this group before. Where did you get this group from? Ignoring this event.");
                            return;
                        }
                    }

                    Guid entryId = Guid.Empty;

                    log.Info("Adding Entry");

                    //call add entry to update the server with the new entry.
                    try
                    {
                        ValidateServerAttachments(sAttachments);
                        RestCallWrapper(() =>
                        {
                            entryId = _client.AddCredential(sCredential);
                        });
                        RestCallWrapper(() =>
                        {
                            _client.UpdateAttachments(entryId, sAttachments);
                        });
                    }
                    catch (WebException ex)
                    {
                        log.Error("Unhandled webexception encountered: " + ex.Message);
                        return; //This error is already handled in the rest wrapper
                    }

                    // Guid.Empty means AddCredential returned no id, so nothing local is changed.
                    if (entryId == Guid.Empty)
                    {
                        return;
                    }

                    // The server may assign its own id; the local entry takes it so that later
                    // lookups by Uuid find the mapping.
                    if (entryId != childGuid)
                    {
                        entry.Uuid = new PwUuid(entryId.ToByteArray());
                        log.Debug("Warning: Guids do not match. Server assigned a different one. Did someone try to re-use an old, deleted Guid?");
                        DebugPrint("Warning: Guids do not match. Server assigned a different one. Plug-in may not work? Did someone try to re-use an old, deleted Guid?");
                    }

                    //store entry has view entry password permission in custom data.  This will be used to determine if the passwords can be copied or seen.
                    SetCustomData(entry, HasViewEntryPasswordAccess, "True");

                    // The new entry's flags start as a copy of the parent folder's flags, looked
                    // up under the parent id chosen above.
                    var peMI = CreateItemMetaInformation(entryId);
                    var pgPermissions = GetItemMetaInformation(parentUuid);
                    foreach (var i in pgPermissions)
                    {
                        peMI.Add(i.Key, i.Value);
                    }

                    if (!_guidToEntryMapping.ContainsKey(entryId))
                    {
                        _guidToEntryMapping.Add(entryId, entry);
                        log.Info("Entry Added " + title + " " + entryId + " oldGuid=" + childGuid);
                        DebugPrint("Entry Added " + title + " " + entryId + " oldGuid=" + childGuid);
                    }
                }

                // item removed
                else if (e.ChangeType == PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectRemoved)
                {

                    var identifier = new Guid(entry.Uuid.UuidBytes);
                    if (identifier == _suppressNextRemoveAddOnObjectGuid)
                    {
                        return;
                    }

                    // The mapping is removed before the server is asked, so a refused or cancelled
                    // delete also leaves the entry unmapped until the Refresh that follows
                    // rebuilds it.
                    _guidToEntryMapping.Remove(identifier);

                    try
                    {
                        SCredentialObjectPermissions permissions = null;
                        RestCallWrapper(() =>
                        {
                            permissions = _client.GetPermissions(identifier);
                        });

                        _eventsSuppressed = true;
                        var title = entry.Strings.ReadSafe(PwDefs.TitleField);
                        _eventsSuppressed = false;

                        if (permissions != null && (permissions.Archive || permissions.Delete))
                        {
                            var args = new RemoveOpArguments();
                            var commentRequired = CheckCommentRequirement(identifier, CommentActions.DeleteEntries);
                            var summary = EntryUtil.CreateSummaryList(null, new PwEntry[] { entry });
                            // The server's archive and delete permissions are passed to the
                            // dialog, together with whether a comment is required.
                            var summaryForm = new DeletionForm(DeletionForm.ItemType.Entry, summary, commentRequired, commentRequired, permissions.Archive, permissions.Delete);
                            summaryForm.ShowDialog();
                            if (summaryForm.DialogResult != DialogResult.OK)
                            {
                                Refresh();
                                return;
                            }

                            // The comment is sent only when the server requires one;
                            // SelectedDeletionType carries the user's choice between archive and
                            // delete.
                            args.Comment = commentRequired ? summaryForm.Comment : null;
                            args.Action = summaryForm.SelectedDeletionType;
                            RestCallWrapper(() =>
                            {
                                _client.DeleteCredential(identifier, args);
                            });

                            log.Debug(string.Format("Entry {0} {1} completed.", args.Action, identifier));
                            DebugPrint(string.Format("Entry {0} {1} completed.", args.Action, identifier));
                        }
                        else
                        {
                            var error = "You do not have permissions to archive or delete the entry \"" + title + "\"";
                            MessageBox.Show(error, "Access Denied", MessageBoxButtons.OK);
                            log.Error("Access Denied:" + error);
                            Refresh();
                            return;
                        }
                    }
                    catch (WebException ex)
                    {
                        log.Error("Unhandled webexception encountered: " + ex.Message);
                        return; //This error is already handled in the rest wrapper
                    }

                    log.Debug("HandleEntryListChanged completed.");
                    DebugPrint("HandleEntryListChanged completed.");
                }
            }
            catch (InvalidAttachmentsException)
            {
                //do nothing because we've already shown the error
            }
            catch (PassManAuthException)
            {
                //RestCallWrapper will take care of it
            }
            catch (Exception ex)
            {
                DebugPrint("HandleEntryListChanged exception: " + ex);
                if (ex.Message.Contains("Unable to connect"))
                {
                    log.Debug("Unable to connect to change list, trying to connect offline.");
                    ConnectOffline();
                }
                else
                {
                    log.Error("HandleEntryListChanged exception: " + ex);
                    MessageBox.Show("EntryListChanged Exception: " + ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Mirrors folder adds and removes. A new folder is created on the server under the
        /// reported parent, takes the server id if it differs and copies the parent's flags. Its
        /// existing entries and subfolders are then replayed through the two list handlers as
        /// synthetic add events, so a pasted or duplicated subtree is copied level by level.
        /// Removes follow the same permission and DeletionForm steps as entries.
        /// </summary>
        private void HandleGroupListChanged(object sender, PwObjectListChangedEventArgs e)
        {
            try
            {
                if (!_connectedToServer || _eventsSuppressed)
                {
                    return;
                }

                log.Debug("HandleGroupListChanged...");
                DebugPrint("HandleGroupListChanged...");

                PwGroup group = (PwGroup)e.ObjectChanged;
                if (group == null)
                {
                    log.Debug("Null group. Ignoring event.");
                    DebugPrint("Null group. Ignoring event.");
                    return;
                }

                if (e.ChangeType == PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectAdded)
                {
                    if (e.Parent == null)
                    {
                        log.Debug("Error: Null parent group on Group Add not allowed. Returning null.");
                        DebugPrint("Error: Null parent group on Group Add not allowed. Returning null.");
                        return;
                    }

                    var childGuid = new Guid(group.Uuid.UuidBytes);
                    if (childGuid == _suppressNextRemoveAddOnObjectGuid)
                    {
                        _suppressNextRemoveAddOnObjectGuid = Guid.Empty;
                        return;
                    }

                    SCredentialGroup sCredentialGroup = CopyPwGroupToSCredentialGroup(group, e.Parent);

                    Guid groupId = Guid.Empty;

                    log.Info("Adding Group:" + group.Name);

                    try
                    {
                        RestCallWrapper(() =>
                        {
                            groupId = _client.AddCredentialGroup(sCredentialGroup);
                        });
                    }
                    catch (WebException ex)
                    {
                        log.Error("Unhandled webexception encountered: " + ex.Message);
                        return; //This error is already handled in the rest wrapper
                    }

                    // The server may assign its own id; the local folder takes it so later lookups
                    // by Uuid find the mapping.
                    if (groupId != childGuid)
                    {
                        group.Uuid = new PwUuid(groupId.ToByteArray());
                        log.Debug("Warning: Guids do not match. Server assigned a different one. Plug-in may not work? Did someone try to re-use an old, deleted Guid?");
                        DebugPrint("Warning: Guids do not match. Server assigned a different one. Plug-in may not work? Did someone try to re-use an old, deleted Guid?");
                    }

                    if (!_guidToGroupMapping.ContainsKey(groupId))
                    {
                        _guidToGroupMapping.Add(groupId, group);
                        log.Debug("Group Added " + group.Name + " " + groupId + " oldGuid=" + childGuid);
                        DebugPrint("Group Added " + group.Name + " " + groupId + " oldGuid=" + childGuid);
                    }

                    // The new folder's flags start as a copy of its parent's flags.
                    var groupMetaInfo = CreateItemMetaInformation(groupId);
                    var pgPermissions = GetItemMetaInformation(new Guid(e.Parent.Uuid.UuidBytes));
                    foreach (var i in pgPermissions)
                    {
                        groupMetaInfo.Add(i.Key, i.Value);
                    }

                    if (group.Entries.UCount > 0)
                    {
                        log.Info(group.Entries.UCount + " subentries found in new group.  Cloning this subtree on the server...");
                        DebugPrint(group.Entries.UCount + " subentries found in new group. Faking events to clone this subtree on the server...");

                        foreach (PwEntry entry in group.Entries)
                        {
                            // Each synthetic event names the new folder as parent and passes this
                            // as sender, which HandleEntryListChanged accepts.
                            PwObjectListChangedEventArgs childEntryEvent = new PwObjectListChangedEventArgs(PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectAdded, entry);
                            childEntryEvent.Parent = group;
                            HandleEntryListChanged(this, childEntryEvent);
                        }
                    }

                    if (group.Groups.UCount > 0)
                    {
                        log.Info(group.Groups.UCount + " subgroups found in new group. Cloning this subtree on the server...");
                        DebugPrint(group.Groups.UCount + " subgroups found in new group. Faking events to clone this subtree on the server...");

                        foreach (PwGroup childGroup in group.Groups)
                        {
                            PwObjectListChangedEventArgs childGroupEvent = new PwObjectListChangedEventArgs(PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectAdded, childGroup);
                            childGroupEvent.Parent = group;
                            HandleGroupListChanged(this, childGroupEvent);
                        }
                        log.Info("Subgroup/subentry cloning complete.");
                        DebugPrint("Subgroup/subentry cloning complete.");
                    }
                }
                else if (e.ChangeType == PwObjectListChangedEventArgs.PwObjectListChangeType.ObjectRemoved)
                {
                    var identifier = new Guid(group.Uuid.UuidBytes);
                    if (identifier == _suppressNextRemoveAddOnObjectGuid)
                    {
                        return;
                    }

                    try
                    {
                        SCredentialObjectPermissions permissions = null;
                        RestCallWrapper(() =>
                        {
                            permissions = _client.GetPermissions(identifier);
                        });
                        if (permissions != null && (permissions.Archive || permissions.Delete))
                        {
                            var args = new RemoveOpArguments();
                            var commentRequired = CheckCommentRequirement(identifier, CommentActions.DeleteFolders);
                            // The summary lists the folder's contents and, when not empty, is
                            // prefixed with KeePass's standard group-deletion text.
                            var summary = EntryUtil.CreateSummaryList(group, false);
                            if (summary.Length > 0)
                            {
                                summary = KPRes.DeleteGroupInfo + MessageService.NewParagraph + summary;
                            }
                            var summaryForm = new DeletionForm((DeletionForm.ItemType.Group), summary, commentRequired, commentRequired, permissions.Archive, permissions.Delete);
                            summaryForm.ShowDialog();
                            if (summaryForm.DialogResult != DialogResult.OK)
                            {
                                Refresh();
                                return;
                            }

                            args.Comment = commentRequired ? summaryForm.Comment : null;
                            args.Action = summaryForm.SelectedDeletionType;

                            log.Info("Deleting Group: " + group.Name);

                            RestCallWrapper(() =>
                            {
                                _client.DeleteCredentialGroup(identifier, args);
                            });

                            _guidToGroupMapping.Remove(identifier);
                            log.Debug(string.Format("Group {0} {1} completed.", args.Action, identifier));
                            DebugPrint(string.Format("Group {0} {1} completed.", args.Action, identifier));
                        }
                        else
                        {
                            var error = "You do not have permissions to archive or delete the group \"" + group.Name + "\"";
                            MessageBox.Show(error, "Access Denied", MessageBoxButtons.OK);
                            log.Error("Access Denied:" + error);
                            Refresh();
                            return;
                        }
                    }
                    catch (WebException ex)
                    {
                        log.Error("Unhandled webexception encountered: " + ex.Message);
                        return; //This error is already handled in the rest wrapper
                    }

                    log.Debug("Group Deleted " + identifier);
                    DebugPrint("Group Deleted " + identifier);
                }
                DebugPrint("HandleGroupListChanged completed.");
            }
            catch (Exception ex)
            {
                DebugPrint("HandleGroupListChanged exception: " + ex);
                if (ex.Message.Contains("Unable to connect"))
                {
                    log.Debug("Unable to connect to change group list, trying to connect offline.");
                    ConnectOffline();
                }
                else
                {
                    log.Error("HandleGroupListChanged exception: " + ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends folder renames and changes to icon, custom icon, notes and auto-type, after
        /// confirming that the value really differs from the old one in the event. Unmapped folders
        /// are skipped until an add has registered them. After the update a delayed redraw is
        /// queued.
        /// </summary>
        private void HandleGroupChanged(object sender, PwGroupChangedEventArgs e)
        {
            try
            {
                if (!_connectedToServer || _eventsSuppressed)
                {
                    return;
                }

                DebugPrint("HandleGroupChanged...");

                if (e.Group == null)
                {
                    log.Debug("Null group. Ignoring event.");
                    DebugPrint("Null group. Ignoring event.");
                    return;
                }

                if (e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.Name ||
                    e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.Icon ||
                    e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.CustomIcon ||
                    e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.Notes ||
                    e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.AutoType)
                {
                    var id = new Guid(e.Group.Uuid.UuidBytes);
                    if (!_guidToGroupMapping.ContainsKey(id))
                    {
                        log.Debug("Group is orphaned so do not update it until it is added somewhere.");
                        DebugPrint("Group is orphaned so do not update it until it is added somewhere.");
                        return;
                    }

                    var hasChange = false;
                    switch (e.ChangeType)
                    {
                        case PwGroupChangedEventArgs.PwGroupChangeType.Name:
                            hasChange = e.OldName != e.Group.Name;
                            break;
                        case PwGroupChangedEventArgs.PwGroupChangeType.Icon:
                            hasChange = e.OldIcon != e.Group.IconId;
                            break;
                        case PwGroupChangedEventArgs.PwGroupChangeType.CustomIcon:
                            // Custom icons are compared by value, because two PwUuid objects with
                            // equal bytes are still different objects.
                            hasChange = !e.OldCustomIcon.EqualsValue(e.Group.CustomIconUuid);
                            break;
                        case PwGroupChangedEventArgs.PwGroupChangeType.Notes:
                            hasChange = (e.OldNotes != e.Group.Notes);
                            break;
                        case PwGroupChangedEventArgs.PwGroupChangeType.AutoType:
                            hasChange = (e.OldAutoType != e.Group.DefaultAutoTypeSequence);
                            break;
                    }

                    if (!hasChange)
                    {
                        log.Debug("Group Change " + e.ChangeType + ": no modification detected. No server update sent.");
                        DebugPrint("Group Change " + e.ChangeType + ": no modification detected. No server update sent.");
                        return;
                    }

                    SCredentialGroup sCredentialGroup = CopyPwGroupToSCredentialGroup(e.Group, e.Group.ParentGroup);

                    try
                    {
                        string usageComment = null;
                        if (CheckCommentRequirement(id, CommentActions.ModifyFolderNames))
                        {
                            usageComment = GetUsageComment();
                        }

                        log.Info("Updating Modified group: " + e.ChangeType.ToString());
                        RestCallWrapper(() =>
                        {
                            _client.UpdateCredentialGroup(sCredentialGroup, usageComment);
                        });
                    }
                    catch (WebException ex)
                    {
                        log.Error("Unhandled webexception encountered: " + ex.Message);
                        return; //This error is already handled in the rest wrapper
                    }

                    // The redraw runs after 50 ms from a pool thread and is marshalled back to the
                    // UI thread with Invoke, so it is queued behind the current event.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        Thread.Sleep(50);
                        MainForm.Invoke(new Action(() => MainForm.UpdateUI(true, null, true, null, true, null, true)));
                    });

                    if (e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.Name)
                    {
                        log.Debug("Renamed Group " + id + " to " + sCredentialGroup.Name);
                        DebugPrint("Renamed Group " + id + " to " + sCredentialGroup.Name);
                    }
                    else if (e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.Icon)
                    {
                        log.Debug("Group " + id + " Set Icon to  " + e.Group.IconId + " (" + ((int)e.Group.IconId) + ")");
                        DebugPrint("Group " + id + " Set Icon to " + e.Group.IconId + " (" + ((int)e.Group.IconId) + ")");
                    }
                    else if (e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.CustomIcon)
                    {
                        log.Debug("Group " + id + " Set Custom Icon to icon library id " + new Guid(e.Group.CustomIconUuid.UuidBytes));
                        DebugPrint("Group " + id + " Set Custom Icon to icon library id " + new Guid(e.Group.CustomIconUuid.UuidBytes));
                    }
                    else if (e.ChangeType == PwGroupChangedEventArgs.PwGroupChangeType.Notes)
                    {
                        log.Debug("Group " + id + " Set Notes to: " + sCredentialGroup.Notes);
                        DebugPrint("Group " + id + " Set Notes to: " + sCredentialGroup.Notes);
                    }
                }

                DebugPrint("HandleGroupChanged completed.");
            }
            catch (PassManAuthException)
            {
                //handled by RestCallWrapper
            }
            catch (Exception ex)
            {
                DebugPrint("HandleGroupChanged exception: " + ex);
                if (ex.Message.Contains("Unable to connect"))
                {
                    log.Debug("Unable to connect to change group, trying to connect offline.");
                    ConnectOffline();
                }
                else
                {
                    log.Error("HandleGroupChanged exception: " + ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Before an export, the real attachment contents are downloaded into the group being
        /// exported, or into the whole tree when no group is given, replacing the size-only
        /// placeholders. Nothing is downloaded when AppPolicy refuses the export.
        /// </summary>
        private void HandleBeforeExport(object sender, GroupExportArgs e)
        {
            if (!AppPolicy.Try(AppPolicyId.Export))
            {
                return;
            }

            Control loader = null;
            try
            {
                var treeViewMainDatabase = (TreeView)MainForm.Controls.Find("m_tvGroups", true).First();

                loader = new LoadingUserControl(
                    MainForm.PointToClient(
                        treeViewMainDatabase.Parent.PointToScreen(treeViewMainDatabase.Location)).Y,
                        0,
                        treeViewMainDatabase.Height,
                        MainForm.Width,
                        "Preparing data for export..."
                );

                MainForm.Controls.Add(loader);
                loader.BringToFront();
                // DoEvents lets the overlay paint before the downloads block the UI thread.
                Application.DoEvents();

                FillGroupAttachments(e.Group ?? _rootGroup);
            }
            finally
            {
                if (loader != null && MainForm.Controls.Contains(loader))
                {
                    MainForm.Controls.Remove(loader);
                }
            }
        }

        /// <summary>
        /// Replaces the placeholder binary of the attachment about to be shown with the content
        /// downloaded from the server, matched by exact file name; the entry's other attachments
        /// stay as they were.
        /// </summary>
        private void HandleBeforeAttachmentShown(object sender, ShowEntryAttachmentArgs e)
        {
            var id = new Guid(e.Entry.Uuid.UuidBytes);

            List<SAttachment> attachments = null;
            RestCallWrapper(() =>
            {
                attachments = _client.GetAttachments(id);
            });

            var attachment = attachments.FirstOrDefault(a => a.FileName.Equals(e.FileName));
            if (attachment != null)
            {
                e.Entry.Binaries.Remove(attachment.FileName);
                e.Entry.Binaries.Set(attachment.FileName, new ProtectedBinary(false, attachment.FileData));
            }
        }

        /// <summary>
        /// Recursively replaces every entry's binaries with the server's attachments. Clear runs
        /// before the result is checked, so an entry whose download returned null ends up with no
        /// attachments.
        /// </summary>
        private void FillGroupAttachments(PwGroup group)
        {
            foreach (var entry in group.Entries)
            {
                var id = new Guid(entry.Uuid.UuidBytes);

                List<SAttachment> attachments = null;
                RestCallWrapper(() =>
                {
                    attachments = _client.GetAttachments(id);
                });

                entry.Binaries.Clear();
                if (attachments != null)
                {
                    foreach (var attachment in attachments)
                    {
                        entry.Binaries.Set(attachment.FileName, new ProtectedBinary(false, attachment.FileData));
                    }
                }
            }

            foreach (var childGroup in group.Groups)
            {
                FillGroupAttachments(childGroup);
            }
        }

        /// <summary>
        /// Builds _client from this machine's identity and then logs in. A failed or cancelled
        /// login may still open the cache when offline was chosen and a valid cache exists;
        /// otherwise KeePass exits. A successful login creates the database and checks the server
        /// version through CacheServerInfo.
        /// </summary>
        private void HandleApplicationStarted(object sender, ApplicationStartedEventArgs e)
        {
            try
            {
                //Get the server info for environment and user registration
                var nics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(nic => !String.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()));
                string machineName = null;
                try
                {
                    // MachineName can throw; in that case the client receives null.
                    machineName = Environment.MachineName;
                }
                catch
                {
                    machineName = null;
                }
                string macAddress = nics.FirstOrDefault()?.GetPhysicalAddress().ToString();


                // The first active, non-loopback interface with a hardware address supplies
                // macAddress, and all such interfaces are joined with commas into MacAddresses.
                // The client certificate thumbprint comes from the saved configuration.
                _clientCertificate = PasswordServerClientConfiguration.Load().ClientCertThumbprint;
                _client = new PassManClient(
                    KeePassClientIdentifier,
                    macAddress,
                    machineName,
                    RedirectUri,
                    KeePassUntrustedCertificateDialog,
                    KeePassSslPolicyErrorsDialog,
                    _clientCertificate)
                {
                    ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    MacAddresses = string.Join(",", nics.Select(nic => nic.GetPhysicalAddress().ToString())
                    )
                };
                log.Info("PasswordServerPlugin Started.");
                DebugPrint("PasswordServerPlugin.HandleApplicationStarted...");

                try
                {
                    // false with _offlineMode set means the user chose offline in the login
                    // dialog; in the other case the dialog was cancelled, which is turned into
                    // UnableToConnectException below.
                    if (!ConnectToPasswordServer())
                    {
                        if (_offlineMode && !_inOfflineMode)
                        {
                            if (CanLoginOffline(out _))
                            {
                                ConnectOffline();
                            }

                            // Still false here means the user declined the cache or its
                            // credentials were not accepted, so KeePass exits.
                            if (!_inOfflineMode)
                            {
                                e.Handled = false;
                                MainForm.ExitApplication();
                                return;
                            }
                        }
                        else
                        {
                            throw new UnableToConnectException("Cancelled out of connect to password server at startup");
                        }
                    }
                }
                catch (UnableToConnectException)
                { // user pressed exit on login form
                    //check for possible cache option
                    if (_inOfflineMode && _offlineMode)
                    {
                        e.Handled = true;
                        return;
                    }
                    else if (!_inOfflineMode && _offlineMode && CanLoginOffline(out _))
                    {
                        ConnectOffline();
                        e.Handled = true;
                        return;
                    }

                    e.Handled = false;
                    MainForm.ExitApplication();
                    return;
                }

                if (!_offlineMode)
                {
                    _connectedToServer = true;
                    log.Info("Creating database...");
                    CreateNewDatabase();
                    CacheServerInfo();//Get the server info and store it locally.
                    // Expired-entry display follows KeePass's file-opening settings; with the
                    // soon-to-expire option off, 0 days is passed.
                    MainForm.ShowExpiredEntries(true, KeePass.Program.Config.Application.FileOpening.ShowExpiredEntries,
                        KeePass.Program.Config.Application.FileOpening.ShowSoonToExpireEntries ? KeePass.Program.Config.Application.ExpirySoonDays : 0,
                            false,
                            false);
                }

                e.Handled = true;
                DebugPrint("PasswordServerPlugin.HandleApplicationStarted completed.");
            }
            catch (Exception ex)
            {
                log.Error("Password Server Initialization Error:\n" + ex.Message);
                log.Error("Password Server Initialization Error:\n" + ex.StackTrace);
                DebugPrint("Password Server Initialization Error:\n" + ex);
                MessageBox.Show("Password Server Initialization Error:" + ex.Message);
                MainForm.ExitApplication();
            }
        }

        /// <summary>
        /// When the window first shows online, the tree is reloaded and every modifiable password
        /// is blanked, so passwords enter memory only when read.
        /// </summary>
        private void HandleApplicationShown(object sender, ApplicationShownEventArgs eventArgs)
        {
            if (!_offlineMode)
            {
                Refresh();
                SetAllBlank();
            }
        }

        #endregion

        #region PasswordServer/KeePass Methods / Event Handlers

        /// <summary>
        /// Reloads the whole tree from the server behind a loading overlay. The folder hierarchy,
        /// offline availability and favourites are fetched first, then RefreshUserInterface
        /// rebuilds the database. Nothing happens while the document is locked, and authentication
        /// or connection failures return after RestCallWrapper has handled them, keeping the old
        /// tree. The finally block removes the overlay on every path.
        /// </summary>
        private void Refresh()
        {
            Control loader = null;

            try
            {
                var treeViewMainDatabase = (TreeView)MainForm.Controls.Find("m_tvGroups", true).First();
                var treeViewMainLocation = MainForm.PointToClient(
                    treeViewMainDatabase.Parent.PointToScreen(treeViewMainDatabase.Location));

                loader = new LoadingUserControl(
                    treeViewMainLocation.Y,
                    0,
                    treeViewMainDatabase.Height,
                    MainForm.Width);

                MainForm.Controls.Add(loader);
                loader.BringToFront();
                Application.DoEvents();

                if (MainForm.IsFileLocked(MainForm.DocumentManager.ActiveDocument))
                {
                    return;
                }

                log.Info("Refreshing...");
                var timer = Stopwatch.StartNew();

                SCredentialGroup remoteRootGroup = null;
                IList<SCredential> favourites = null;
                // Stays true unless the server call below sets it.
                var isOfflineAvailable = true;
                try
                {
                    RestCallWrapper(() =>
                    {
                        remoteRootGroup = _client.GetDatabaseHierarchyZipped();
                    });
                    RestCallWrapper(() =>
                    {
                        isOfflineAvailable = _client.IsOfflineAvailable();
                    });
                    RestCallWrapper(() =>
                    {
                        favourites = _client.GetUserFavourites();
                    });
                }
                catch (PassManAuthException)
                {
                    return;
                }
                catch (UnableToConnectException)
                {
                    return;
                }

                log.Info("Credential Tree download completed in {0}", timer.Elapsed);

                if (MainForm.DocumentManager.GetOpenDatabases().Count == 0)
                {
                    CreateNewDatabase();
                }

                // Disconnect is offered only when the server allows offline use.
                EnableOfflineAccess(isOfflineAvailable);

                if (_connectedToServer && !_inOfflineMode)
                {
                    // The permission is saved so that the next login dialog can offer Work Offline
                    // before the server is reached; ConnectToPasswordServer reads it from the
                    // configuration.
                    var config = PasswordServerClientConfiguration.Load();
                    config.IsOfflinePermitted = isOfflineAvailable;
                    config.Save();

                    _isOfflinePermitted = isOfflineAvailable;
                }

                RefreshUserInterface(remoteRootGroup, favourites);

                timer.Stop();
                log.Info("Refresh completed in {0}", timer.Elapsed);
                if (log.IsInfoEnabled)
                {

                    // CountObjects excludes the root folder itself, hence the + 1.
                    var info = CountObjects(remoteRootGroup);
                    log.Info("Downloaded {0} folders, {1} entries", info.Item1 + 1, info.Item2);
                }
            }
            finally
            {
                if (loader != null && MainForm.Controls.Contains(loader))
                {
                    MainForm.Controls.Remove(loader);
                }
            }
        }

        /// <summary>
        /// Counts the folders below group and the credentials in group and below, recursively.
        /// Example: a root with children A and B, where A has child C and each of A, B and C holds
        /// one credential, gives (3, 3 plus the root's own credentials).
        /// </summary>
        private Tuple<int, int> CountObjects(SCredentialGroup group)
        {
            var groupCount = group.Children.Count;
            var credentialCount = group.Credentials.Count;
            foreach (var child in group.Children)
            {
                var childCounts = CountObjects(child);
                groupCount += childCounts.Item1;
                credentialCount += childCounts.Item2;
            }
            return new Tuple<int, int>(groupCount, credentialCount);
        }

        /// <summary>
        /// Used while building the offline cache. It refuses to run on a locked workspace,
        /// downloads the offline package with the usage comment, rebuilds the tree from it and adds
        /// the package's attachments, then returns the package so CacheData can use its expiry.
        /// </summary>
        private SOfflinePackage RefreshOffline(string usageComment)
        {
            if (MainForm.IsFileLocked(MainForm.DocumentManager.ActiveDocument))
            {
                throw new Exception("Workspace is locked.");
            }

            log.Info("Refreshing...");

            SOfflinePackage offlinePackage = null;
            RestCallWrapper(() =>
            {
                offlinePackage = _client.GetOfflinePackage(usageComment);
            });

            if (MainForm.DocumentManager.GetOpenDatabases().Count == 0)
            {
                CreateNewDatabase();
            }

            RefreshUserInterface(offlinePackage.Root);
            AddOfflineAttachments(_rootGroup, offlinePackage.Attachments.ToList());

            return offlinePackage;
        }

        /// <summary>
        /// Attaches each package attachment to the entry whose id equals its CredentialObjectId,
        /// recursing through subfolders; a null FileData becomes an empty file. With a null or
        /// empty list nothing is done, not even the recursion.
        /// </summary>
        private void AddOfflineAttachments(PwGroup group, IList<SAttachment> attachments)
        {
            if (group != null && attachments != null && attachments.Any())
            {
                foreach (var entry in group.Entries)
                {
                    var entryId = new Guid(entry.Uuid.UuidBytes);
                    foreach (var att in attachments.Where(a => a.CredentialObjectId == entryId))
                    {
                        entry.Binaries.Set(att.FileName, new ProtectedBinary(false, att.FileData ?? new byte[0]));
                    }
                }

                foreach (var childGroup in group.Groups)
                {
                    AddOfflineAttachments(childGroup, attachments);
                }
            }
        }

        /// <summary>
        /// Rebuilds the local database from a server folder tree. All mappings and flags are
        /// cleared, the root's contents emptied, and the tree recreated under suppression so no
        /// change is sent back. A null tree leaves an empty root named "No Access". Favourites, the
        /// favourites button, CacheButton and the window title are updated from the result.
        /// </summary>
        private void RefreshUserInterface(SCredentialGroup remoteRootGroup, IList<SCredential> userFavourites = null)
        {
            log.Debug("Refreshing user interface...");
            DebugPrint("RefreshUserInterface creating groups...");

            _guidToGroupMapping.Clear();
            _guidToEntryMapping.Clear();
            _itemMetaInformation.Clear();

            // _rootGroup is reused rather than replaced, so it must already refer to the current
            // database's root, as CreateNewDatabase sets it.
            _rootGroup.Entries.Clear();
            _rootGroup.Groups.Clear();

            if (remoteRootGroup == null)
            {
                _rootGroup.Name = "No Access";
                MainForm.UpdateUI(true, null, true, null, true, null, true);
                return;
            }

            _eventsSuppressed = true;
            // isRoot makes CreateNewPwGroup map the server root onto _rootGroup instead of
            // creating a new group.
            CreateNewPwGroup(remoteRootGroup, "", true);
            // loadCredentials is true here, so each folder's credentials are taken from the
            // downloaded tree as the recursion goes.
            CreateGroupEntryTree(_rootGroup, remoteRootGroup.Children, remoteRootGroup.Credentials, "", loadCredentials: true);

            if (userFavourites != null && userFavourites.Any())
            {
                CreateUserFavouritesFolder(userFavourites);
                UserFavouritesToolStripButton.Visible = true;
                UserFavouritesSeparator.Visible = true;
            }
            else
            {
                UserFavouritesToolStripButton.Visible = false;
                UserFavouritesSeparator.Visible = false;
            }

            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The item is shown when any of the four cache or configuration files exists in either
            // application-data folder.
            CacheButton.Visible = File.Exists(appdata + "/PleasantKeePass/OfflineConfig.bin") ||
                        File.Exists(appdata + "/PleasantKeePass/CacheFile.kdbx") ||
                        File.Exists(appdata + "/keepass/OfflineConfig.bin") ||
                        File.Exists(appdata + "/keepass/CacheFile.kdbx");

            _eventsSuppressed = false;

            MainForm.UpdateUI(true, null, true, null, true, null, true);

            MainForm.Text = _offlineMode ? OfflineModeTitleBar : TitleBar;
            DebugPrint("RefreshUserInterface groups created.");
        }

        /// <summary>
        /// Builds a virtual Favourites group holding the tree's own PwEntry objects. Every
        /// favourite id must already be mapped by the tree build, because the indexer throws for a
        /// missing key.
        /// </summary>
        private void CreateUserFavouritesFolder(IList<SCredential> userFavourites)
        {
            var favouritesGroup = new PwGroup(true, true, "Favourites", PwIcon.Star);
            favouritesGroup.IsVirtual = true;

            // find matching pw entries from ids and add to group
            foreach (var credential in userFavourites)
            {
                var pwEntry = _guidToEntryMapping[credential.Id];
                favouritesGroup.Entries.Add(pwEntry);
            }

            _userFavouritesGroup = favouritesGroup;
        }

        private void ShowUserFavouritesGroup(object sender, EventArgs e)
        {
            // Asks KeePass to list the entries of _userFavouritesGroup.
            MainForm.UpdateUI(false, null, false, null, true, _userFavouritesGroup, true);
        }

        /// <summary>
        /// Opens the change form only while connected; the form's PasswordChanged event makes the
        /// server call.
        /// </summary>
        private void HandleChangePassword(object sender, EventArgs e)
        {
            if (_connectedToServer)
            {
                var cpForm = new ChangePasswordForm();

                cpForm.PasswordChanged += PasswordChangedOnFormHandler;

                cpForm.Show();
            }
            else
            {
                MessageBox.Show("Cannot change password in Offline Mode");
            }
        }

        /// <summary>
        /// Sends the old and new passwords. An authentication error is shown to the user; a
        /// connection error is only logged, since RestCallWrapper already showed a message.
        /// </summary>
        private void PasswordChangedOnFormHandler(object sender, PasswordChangedEventArgs e)
        {
            log.Info("Changing User Password...");

            try
            {
                RestCallWrapper(() =>
                {
                    _client.ChangeUserPassword(new ChangePasswordArguments
                    {
                        OldPassword = e.OldPassword,
                        NewPassword = e.NewPassword
                    });
                });
                log.Debug("Password changed successfully.");
                MessageBox.Show("Password changed successfully.");
            }
            catch (PassManAuthException error)
            {
                log.Error("Cannot change password:\n" + error.Message);
                MessageBox.Show(error.Message);
            }
            catch (UnableToConnectException ex)
            {
                log.Error("Cannot change password:\n" + ex.Message);
            }
        }

        private void HandleGoToAdminSite(object sender, EventArgs e)
        {
            if (_offlineMode)
            {
                MessageBox.Show("The administration website cannot be accessed while in offline mode.");
                return;
            }
            OpenUrl(_adminSiteRootUrl);
        }

        /// <summary>
        /// Nothing happens while disconnected or for an empty URL. Process.Start hands the URL to
        /// the shell's default handler, and a failure is shown to the user instead of being thrown.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (!_connectedToServer || string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                Process.Start(url);
            }
            catch (Exception exception)
            {
                log.Error("Cannot open URL: \n" + exception.Message);
                MessageBox.Show(exception.Message);
            }
        }

        /// <summary>
        /// Runs the interactive login and returns true only for a completed online login. The login
        /// dialog repeats until a login succeeds, the user cancels (false; at first start KeePass
        /// also exits), or the user chooses offline with a usable cache (false with _offlineMode
        /// set). A successful login saves the user and server to the client configuration, checks
        /// the local configuration against the server's (a forced change restarts KeePass and
        /// returns false), and may enable server triggers.
        /// </summary>
        private bool ConnectToPasswordServer()
        {
            // Any previous token is discarded, so each call is a fresh login.
            _client.ClearToken(true);
            log.Info("Connecting to PasswordServer...");
            // An empty _serverName marks the first login of this run: the values come from the
            // saved configuration, and the server field and advanced options can be edited.
            var isNewConfig = string.IsNullOrEmpty(_serverName);
            var existingConfig = PasswordServerClientConfiguration.Load();
            var previousOfflineMode = _offlineMode;
            var cachedKeepassDbIsValid = _fileManager.TryValidateCachedKeepassDb();

            if (isNewConfig)
            {
                _userName = existingConfig.UserName;
                _serverName = existingConfig.PasswordServer;
                _clientCertificate = existingConfig.ClientCertThumbprint;
                _isOfflinePermitted = existingConfig.IsOfflinePermitted;
            }

            SClientConfig config = null;
            while (true)
            {
                config = null;
                // Each attempt starts from the offline state the method was entered with, so an
                // abandoned offline attempt does not carry into the next pass.
                _offlineMode = previousOfflineMode;
                try
                {
                    var loginForm = new PasswordServerBrowserLoginForm(_client)
                    {
                        Server = _serverName,
                        UserName = _userName,
                        ClientCertificateThumbprint = existingConfig.ClientCertThumbprint,
                        IsServerEditable = isNewConfig,
                        IsAdvancedOptionsVisible = isNewConfig,
                        IsWorkOfflineVisible = _isOfflinePermitted & cachedKeepassDbIsValid,
                        HelpUrl = "https://help.example/info/password-server/user-access-basics/keepass-desktop-client/"
                    };

                    var ret = loginForm.ShowDialog();
                    _serverName = loginForm.Server;

                    // Cancel at the first login exits KeePass; later cancels only report failure.
                    if (ret == DialogResult.Cancel)
                    {
                        if (isNewConfig)
                        {
                            MainForm.ExitApplication();
                        }
                        return false;
                    }

                    // Offline is accepted only after the cache validates. An expired or invalid
                    // cache, or a missing one while offline is permitted, shows a message and
                    // reopens the login dialog. Other cache errors fall through to offline mode.
                    if (loginForm.WorkOffline)
                    {
                        try
                        {
                            _fileManager.ValidateCachedKeepassDb();
                        }
                        catch (InvalidDataException invalidDataException)
                        {
                            if (invalidDataException is ExpiredDataException)
                            {
                                MessageBox.Show("Cache data is expired, try resyncing offline data again.");
                            }
                            else
                            {
                                MessageBox.Show("Cache data is invalid, try resyncing offline data again.");
                            }
                            cachedKeepassDbIsValid = false;
                            continue;
                        }
                        catch (Exception cacheException)
                        {
                            cachedKeepassDbIsValid = false;
                            if (cacheException is FileNotFoundException && _isOfflinePermitted)
                            {
                                MessageBox.Show("Could not find cache. Please connect to the server and cache your data.");
                                continue;
                            }
                        }

                        //If we are offline, there's nothing else to do
                        _offlineMode = true;
                        return false;
                    }

                    _client.Cookies = loginForm.BrowserCookies;
                    _client.ClientCertThumbprint = loginForm.ClientCertificateThumbprint;
                    // The browser login produced an authorization code and a code verifier, which
                    // _client exchanges for an access token; the form's cookies and client
                    // certificate are handed over first.
                    _client.GetAccessToken(loginForm.AuthCode, loginForm.CodeVerifier);

                    SAccountInfo accountInfo = null;
                    // Calls declared in this method count as connection actions for
                    // RestCallWrapper's handlers, so an authentication failure here locks the
                    // workspace and a lost connection does not exit KeePass.
                    RestCallWrapper(() =>
                        accountInfo = _client.GetAccountInfo()
                    );
                    _userName = accountInfo?.Username;

                    // The configuration is read again, so a certificate pin saved by
                    // KeePassSslPolicyErrorsDialog during this login is kept.
                    existingConfig = PasswordServerClientConfiguration.Load();
                    var newServerConfig = new PasswordServerClientConfiguration
                    {
                        UserName = _userName,
                        PasswordServer = _serverName,
                        IsOfflinePermitted = _isOfflinePermitted,
                        CertThumbprint = existingConfig.CertThumbprint,
                        ClientCertThumbprint = loginForm.ClientCertificateThumbprint
                    };

                    newServerConfig.Save();

                    _adminSiteRootUrl = _client.ServerUrl;
                    ServerBaseUrl = new UriBuilder(_client.ServerUrl);

                    RestCallWrapper(() =>
                        config = _client.GetClientConfiguration("KeePass")
                    );
                }
                catch (PassManAuthException authException)
                {
                    log.Error("PassManClient SecurityTokenException error.\n" + authException);
                    DebugPrint("PassManClient SecurityTokenException error.\n" + authException);
                    DisplayPassManAuthException(authException);
                    continue;
                }
                catch (Exception ex)
                {
                    // Server-not-found and all other errors are shown and the dialog reopens; an
                    // inner exception's message is preferred when one exists.
                    if (ex.Message.Contains("no endpoint listening"))
                    {
                        log.Error("Server not found.\n" + ex.Message);
                        DebugPrint("Server not found.\n" + ex);
                        MessageBox.Show("Server not found: " + ex.Message);
                        continue;
                    }
                    log.Error("PassManClientConnection error.\n" + ex);
                    DebugPrint("PassManClient connection error.\n" + ex);
                    var errMessage = ex.Message;
                    if (ex.InnerException != null)
                    {
                        errMessage = ex.InnerException.Message;
                    }
                    log.Error("PassManClient connection error: " + errMessage);
                    MessageBox.Show("PassManClient connection error: " + errMessage);
                    continue;
                }
                break;
            }

                try
                {
                    // Without a server configuration, or when the server says it has none, the
                    // file manager's default configuration is validated instead; HasConfig null
                    // counts as having one.
                    var configXml = (config != null) && (config.HasConfig ?? true) ? config.ConfigXml : PasswordServerFileManager.DEFAULT_CONFIG;
                    _fileManager.ValidateLocalConfig(configXml);
                }
                catch (InvalidConfigException iex)
                {
                    _fileManager.SaveConfig(iex.EnforcedConfig);
                    log.Info("New configuration settings downloaded from server. KeePass will now restart.");
                    MessageBox.Show("New configuration settings downloaded from server. KeePass will now restart.", "KeePass Restarting", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    MainForm.RestartApplication();
                    return false;
                }

            if (config != null)
            {
                // Triggers are only ever switched on here; a false or missing setting leaves the
                // current value unchanged.
                if (config.EnableTriggers ?? false)
                {
                    KeePass.Program.TriggerSystem.ServerEnabled = true;
                }
                
            }

            return true;
        }

        /// <summary>
        /// Replaces an account-verification failure with advice to change the password in the web
        /// client, and shows "Invalid Username or Password" without a prefix; every other message
        /// gets a connection-error prefix.
        /// </summary>
        private static void DisplayPassManAuthException(PassManAuthException exception)
        {
            var exceptionString = exception.Message.Contains("The account cannot be verified") ? "There was a problem verifying your account, a password change may be needed.\nPlease login to the web client to complete the change." : exception.Message;

            MessageBox.Show(exceptionString.Equals("Invalid Username or Password") ? exceptionString : $"PassManClient connection error: {exceptionString}");
            log.Error(exceptionString.Equals("Invalid Username or Password") ? exceptionString : $"PassManClient connection error: {exceptionString}");
        }

        /// <summary>
        /// Passed to _client as the callback for a server not trusted before; only Yes returns
        /// true.
        /// </summary>
        private static bool KeePassUntrustedCertificateDialog()
        {
            log.Info("Connecting to a new server for the first time...");
            var ret = MessageBox.Show(@"Connecting to a new server for the first time.
This is normal the first time after installing or if your server has been recently upgraded, but if you see this message otherwise you may be connecting to an untrusted server.
Do you want to trust this server?", "Trust Warning", MessageBoxButtons.YesNo);
            return ret == DialogResult.Yes;
        }

        /// <summary>
        /// Certificate validation callback passed to _client. No errors means immediate acceptance,
        /// and a certificate whose thumbprint equals the one saved in the client configuration is
        /// accepted silently. Otherwise the user sees the listed problems and the thumbprint; Yes
        /// together with "do not show again" saves the thumbprint, and any other answer clears the
        /// saved one.
        /// </summary>
        private static bool KeePassSslPolicyErrorsDialog(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
                return true;

            // sender may be the URI text or a WebRequest; only the scheme and authority of a
            // request's URI are kept, and an unknown sender gives empty text.
            var uri = sender as string;
            if (uri == null)
            {
                var req = sender as WebRequest;
                if (req != null && req.RequestUri != null)
                {
                    uri = req.RequestUri.GetLeftPart(UriPartial.Authority);
                }
            }
            uri = uri ?? "";

            var certStatuses = "";
            if (chain != null)
            {
                // Only chain statuses other than NoError are listed, joined by " | ".
                certStatuses = string.Join(" | ", chain.ChainStatus.Where(m => m.Status != X509ChainStatusFlags.NoError).Select(m => m.StatusInformation));
            }

            string certThumbprint = null;
            try
            {
                // The thumbprint stays null if the certificate cannot be converted; the saved pin
                // then cannot match, and the message omits the thumbprint line.
                certThumbprint = new X509Certificate2(cert).Thumbprint;
            }
            catch (Exception) { }

            var config = PasswordServerClientConfiguration.Load();

            if (certThumbprint != null && certThumbprint == config.CertThumbprint)
            {
                return true;
            }

            log.Info("SSL policy errors encountered");

            var message = "The following security issues were encountered:\n";
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            {
                message += string.Format("- remote certificate chain errors ({0})\n", certStatuses);
            }
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                message += string.Format("- remote certificate name mismatch ({0}) ({1})\n", uri, cert.Subject);
            }
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            {
                message += "- remote certificate not available\n";
            }

            if (!string.IsNullOrEmpty(certThumbprint))
            {
                message += string.Format("\nCertificate thumbprint: {0}\n", certThumbprint);
            }

            message += "\nDo you want to continue?";

            var dialog = new SslErrorForm(message);
            dialog.ShowDialog(MainForm);

            var result = dialog.DialogResult;

            // Saving null when the pin is not confirmed means the next connection to this
            // certificate asks again.
            if (dialog.DoNotShowAgain && result == DialogResult.Yes)
            {
                config.CertThumbprint = certThumbprint;
                config.Save();
            }
            else
            {
                config.CertThumbprint = null;
                config.Save();
            }

            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Closes every open database and creates a fresh document whose key is the fixed password
        /// that ChangeDatabaseKey also restores after using the cache. _rootGroup is reset to the
        /// new root, so callers must rebuild or load the tree afterwards.
        /// </summary>
        private void CreateNewDatabase()
        {
            var filePath = Environment.CurrentDirectory + @"\Pleasant Password Server ";

            CompositeKey masterCompositeKey = new CompositeKey();
            byte[] passwordBytes = Encoding.UTF8.GetBytes("export_password");
            masterCompositeKey.AddUserKey(new KcpPassword(passwordBytes));

            var manager = MainForm.DocumentManager;
            //Avoid having to check every database and see if it's open just close
            //any connection/database immediately. This prevents bugs like the
            //database getting locked because this plugin tries to open a database
            //when one is already open.
            foreach (var db in manager.GetOpenDatabases())
            {
                manager.CloseDatabase(db);
            }

            _pwDb = manager.CreateNewDocument(true).Database;
            _pwDb.New(IOConnectionInfo.FromPath(filePath), masterCompositeKey);

            _pwDb.RecycleBinEnabled = false; // can't find a way to move to recycle bin and keep it local not on the server.

            _rootGroup = _pwDb.RootGroup;

            if (!string.IsNullOrWhiteSpace(KeePass.Program.Config.Application.TemplateGroupId))
            {
                // A template group id from KeePass settings is carried into the new database; new
                // Guid throws when the setting is not GUID text.
                _pwDb.EntryTemplatesGroup = new PwUuid(new Guid(KeePass.Program.Config.Application.TemplateGroupId).ToByteArray());
            }
        }

        /// <summary>
        /// Fills one folder: its credentials become entries, its child folders are created
        /// recursively, and its subgroups are then sorted. A null parent or list ends the branch.
        /// </summary>
        private void CreateGroupEntryTree(PwGroup parentPwGroup, IEnumerable<SCredentialGroup> groups, IEnumerable<SCredential> credentials, string levelPaddingPrefix, bool loadCredentials = false)
        {
            if (groups == null || credentials == null || parentPwGroup == null)
            {
                return;
            }

            AddEntriesToGroup(parentPwGroup, credentials, levelPaddingPrefix);

            AddSubGroupsToGroup(parentPwGroup, groups, levelPaddingPrefix, loadCredentials);

            // With false, only the direct subgroups are sorted; the recursion sorts each deeper
            // level.
            parentPwGroup.SortSubGroups(false);
        }

        /// <summary>
        /// A child folder whose id is already mapped is skipped together with its whole subtree.
        /// levelPaddingPrefix gains one space per level and only shapes debug output.
        /// </summary>
        private void AddSubGroupsToGroup(PwGroup parentPwGroup, IEnumerable<SCredentialGroup> groups, string levelPaddingPrefix, bool loadCredentials)
        {
            log.Debug("Adding subgroups to group...");
            foreach (var group in groups)
            {
                var newPwGroup = CreateNewPwGroup(group, levelPaddingPrefix);

                if (newPwGroup != null)
                {
                    parentPwGroup.AddGroup(newPwGroup, true);

                    //loadCredentials is true at the first level, because we already have every single credential. We don't need to fetch
                    //the other credentials because we already have what we need. This is a performance optimization.
                    var childCredentials = loadCredentials ? group.Credentials : new List<SCredential>();
                    // The flag is passed unchanged to deeper levels, so a call with true reads
                    // credentials from every downloaded folder.
                    CreateGroupEntryTree(newPwGroup, group.Children, childCredentials, levelPaddingPrefix + " ", loadCredentials);
                }
            }
        }

        /// <summary>
        /// Maps the server folder onto a local group (the existing root when isRoot) before copying
        /// its fields. Dictionary.Add throws on a duplicate id, which returns null so that the
        /// caller skips the folder. The expand state comes from the static map and defaults to
        /// collapsed.
        /// </summary>
        private PwGroup CreateNewPwGroup(SCredentialGroup group, string levelPaddingPrefix, bool isRoot = false)
        {
            log.Debug("CreatingGroup: " + group.Name);
            DebugPrint(levelPaddingPrefix + "TreeCreateGroup: " + group.Name + " " + group.Id);

            PwGroup newPwGroup = isRoot ? _rootGroup : new PwGroup(true, true, KPRes.NewGroup, PwIcon.Folder);

            // build group to guid lookup table
            try
            {
                _guidToGroupMapping.Add(group.Id, newPwGroup);
            }
            catch (Exception)
            {
                log.Error("Null/Dup GroupID on Group Creation: " + group.Id);
                DebugPrint("Null/Dup GroupID on Group Creation: (skipping it) " + group.Id);
                return null;
            }

            CopySCredentialGroupToPwGroup(group, newPwGroup);

            newPwGroup.IsExpanded = FolderExpandStateMapping.ContainsKey(group.Id) && FolderExpandStateMapping[group.Id];

            return newPwGroup;
        }

        /// <summary>
        /// Creates and maps one entry per credential; a duplicate id is logged and skipped, so the
        /// first one wins.
        /// </summary>
        private void AddEntriesToGroup(PwGroup parentPwGroup, IEnumerable<SCredential> credentials, string levelPaddingPrefix)
        {
            foreach (var credential in credentials)
            {
                log.Debug(levelPaddingPrefix + "TreeCreateEntry: " + credential.Name + " " + credential.Id);
                DebugPrint(levelPaddingPrefix + "TreeCreateEntry: " + credential.Name + " " + credential.Id);

                var pwEntry = new PwEntry(true, true);

                // build entry to guid lookup table
                try
                {
                    _guidToEntryMapping.Add(credential.Id, pwEntry);
                }
                catch (Exception)
                {
                    log.Error("Null/Dup EntryID on Entry Creation: " + credential.Id);
                    DebugPrint("Null/Dup EntryID on Entry Creation: (skipping it) " + credential.Id);
                    continue;
                }

                CopySCredentialToPwEntry(credential, pwEntry, parentPwGroup);
            }
        }

        /// <summary>
        /// Builds the server form of a local entry: standard fields, TOTP settings, the remaining
        /// strings as CustomUserFields, and icon, colours, override URL, tags and auto-type as
        /// CustomApplicationFields. The password is included only when it was fetched from the
        /// server or the entry is new. Reads happen under suppression and the caller's flag is
        /// restored; a null entry or a missing parent gives null.
        /// </summary>
        private SCredential CopyPwEntryToSCredential(PwEntry entry, Guid? newParentId = null)
        {
            if (entry == null)
            {
                return null;
            }

            Guid entryId = new Guid(entry.Uuid.UuidBytes);

            if (entry.ParentGroup == null)
            {
                log.Warn("Error: Null parent group. Returning null.");
                DebugPrint("Error: Null parent group. Returning null.");
                return null;
            }

            // newParentId lets an add event file the credential under the group the event reports.
            Guid parentId = newParentId ?? new Guid(entry.ParentGroup.Uuid.UuidBytes);

            var oldEventFlag = _eventsSuppressed;
            _eventsSuppressed = true;
            // Missing TOTP values fall back to 6 digits, a 30-second period and both access flags
            // True; values that are present must parse as an integer or a Boolean.
            string totpDigitsStr = entry.Strings.ReadSafe("TOTPDigits");
            string totpPeriodStr = entry.Strings.ReadSafe("TOTPPeriod");
            string viewTOTPAccess = entry.Strings.ReadSafe("ViewTOTPSettings");
            string modifyTOTPAccess = entry.Strings.ReadSafe("ModifyTOTPSettings");
            var sCredential = new SCredential
            {
                Id = entryId,
                GroupId = parentId,
                Username = entry.Strings.ReadSafe(PwDefs.UserNameField),
                Name = entry.Strings.ReadSafe(PwDefs.TitleField),
                TOTPIssuer = entry.Strings.ReadSafe("TOTPIssuer"),
                TOTPSecret = entry.Strings.ReadSafe("TOTPSecret"),
                TOTPDigits = Int32.Parse(!string.IsNullOrEmpty(totpDigitsStr) ? totpDigitsStr : "6"),
                TOTPPeriod = Int32.Parse(!string.IsNullOrEmpty(totpPeriodStr) ? totpPeriodStr : "30"),
                HasViewTOTPAccess = Boolean.Parse(!string.IsNullOrEmpty(viewTOTPAccess) ? viewTOTPAccess : "True"),
                HasModifyTOTPAccess = Boolean.Parse(!string.IsNullOrEmpty(modifyTOTPAccess) ? modifyTOTPAccess : "True"),
                Url = entry.Strings.ReadSafe(PwDefs.UrlField),
                Notes = entry.Strings.ReadSafe(PwDefs.NotesField),
                Created = entry.CreationTime,
                Expires = (entry.Expires ? (DateTime?)entry.ExpiryTime : null),
                Modified = entry.LastModificationTime,
            };

            var hasReadPassword = false;
            var itemPermissions = GetItemMetaInformation(entryId);

            if (itemPermissions != null)
            {
                //only send the password if it was read, to prevent false edits being detected and possibly blanking passwords.
                hasReadPassword = itemPermissions.ContainsKey(PasswordRetrieved);
            }
            else
            {
                hasReadPassword = true; //New entries can have a password sent to them.
            }

            if (hasReadPassword)
            {
                sCredential.Password = entry.Strings.ReadSafe(PwDefs.PasswordField);
            }

            // Every string not handled above is sent as a custom user field. Example: a string
            // "PIN" with value "1234" becomes CustomUserFields["PIN"] = "1234".
            foreach (var item in entry.Strings)
            {
                if (item.Key == PwDefs.NotesField || item.Key == PwDefs.PasswordField ||
                    item.Key == PwDefs.UrlField || item.Key == PwDefs.UserNameField ||
                    item.Key == PwDefs.TitleField || item.Key == "TOTPIssuer" ||
                    item.Key == "TOTPSecret" || item.Key == "TOTPDigits" ||
                    item.Key == "TOTPPeriod" || item.Key == "ViewTOTPSettings" ||
                    item.Key == "ModifyTOTPSettings")
                {
                    continue;
                }

                DebugPrint("Custom field: " + item.Key + "=" + item.Value.ReadString());
                sCredential.CustomUserFields.Add(item.Key, item.Value.ReadString());
            }

            // append App specific fields.
            sCredential.CustomApplicationFields.Add("IconId", ((int)entry.IconId).ToString());

            // Only values that are set are written: a zero custom icon UUID and Color.Empty mean
            // none, so those fields are left out.
            if (entry.CustomIconUuid != PwUuid.Zero)
            {
                var id = new Guid(entry.CustomIconUuid.UuidBytes);
                sCredential.CustomApplicationFields.Add("CustomIconId", id.ToString());
            }

            if (entry.ForegroundColor != Color.Empty)
            {
                sCredential.CustomApplicationFields.Add(
                    "ForegroundColor", ColorTranslator.ToHtml(entry.ForegroundColor));
            }
            if (entry.BackgroundColor != Color.Empty)
            {
                sCredential.CustomApplicationFields.Add(
                    "BackgroundColor", ColorTranslator.ToHtml(entry.BackgroundColor));
            }

            if (!string.IsNullOrEmpty(entry.OverrideUrl))
            {
                sCredential.CustomApplicationFields.Add("OverrideUrl", entry.OverrideUrl);
            }

            foreach (var customTag in entry.Tags)
            {
                sCredential.Tags.Add(new STag() { Name = customTag });
            }

            // AutoTypeEnabled is sent only when auto-type is disabled.
            if (!entry.AutoType.Enabled)
            {
                sCredential.CustomApplicationFields.Add("AutoTypeEnabled", entry.AutoType.Enabled.ToString());
            }

            if (!String.IsNullOrEmpty(entry.AutoType.DefaultSequence))
            {
                sCredential.CustomApplicationFields.Add("AutoTypeDefaultSequence", entry.AutoType.DefaultSequence);
            }

            // Associations that share a window name are merged into one "AutoType:" field joined
            // with AutotypeSeparator. Example: two associations for window "Login" with sequences
            // S1 and S2 give key "AutoType:Login" with the value S1, separator, S2.
            foreach (var association in entry.AutoType.Associations)
            {
                var key = "AutoType:" + association.WindowName;
                if (sCredential.CustomApplicationFields.TryGetValue(key, out var value))
                {
                    sCredential.CustomApplicationFields[key] = value + AutotypeSeparator + association.Sequence;
                }
                else
                {
                    sCredential.CustomApplicationFields.Add(key, association.Sequence);
                }
            }

            _eventsSuppressed = oldEventFlag;
            return sCredential;
        }

        /// <summary>
        /// Converts every binary of the entry into an attachment. AttachmentId comes from
        /// OnlineAttachmentCache by matching file name, and is Guid.Empty for files not on the
        /// server or when no cache is loaded.
        /// </summary>
        private List<SAttachment> CopyPwEntryToAttachmentList(PwEntry entry)
        {
            var entryId = new Guid(entry.Uuid.UuidBytes);

            return entry.Binaries.Select(f => new SAttachment
            {
                FileName = f.Key,
                FileData = f.Value.ReadData(),
                CredentialObjectId = entryId,
                AttachmentId = OnlineAttachmentCache?.FirstOrDefault(a => f.Key.Equals(a.FileName))?.AttachmentId ?? Guid.Empty,

            }).ToList();

        }

        /// <summary>
        /// Writes a server credential onto a local entry and places it in parentPwGroup. The entry
        /// takes the server id as Uuid, its flags are replaced with the credential's view and
        /// modify access, and fields are written under suppression, restoring the caller's flag.
        /// Null values keep the current field, custom strings are replaced, auto-type is rebuilt,
        /// and binaries come from attachments when given or else as zero-filled placeholders.
        /// </summary>
        private void CopySCredentialToPwEntry(SCredential sCredential, PwEntry pwEntry, PwGroup parentPwGroup, IEnumerable<SAttachment> attachments = null)
        {
            bool bEntryMoved = false;

            pwEntry.Uuid = new PwUuid(sCredential.Id.ToByteArray());

            // build guid to itemMetaInformation Lookup
            if (GetItemMetaInformation(sCredential.Id) != null)
            {
                // Existing flags for this id, including PasswordRetrieved, are dropped so the new
                // set starts empty.
                _itemMetaInformation.Remove(sCredential.Id);
            }

            var iMeta = CreateItemMetaInformation(sCredential.Id);

            iMeta.Add(HasViewEntryContentsAccess, sCredential.HasViewEntryContentsAccess);
            iMeta.Add(HasModifyEntriesAccess, sCredential.HasModifyEntriesAccess);

            if (sCredential.CommentPrompts == null)
            {
                sCredential.CommentPrompts = new SCommentPrompt();
            }

            var oldEventFlag = _eventsSuppressed;
            _eventsSuppressed = true;

            SetEntry(pwEntry, PwDefs.TitleField, sCredential.Name ?? "", _pwDb.MemoryProtection.ProtectTitle);
            SetEntry(pwEntry, PwDefs.UserNameField, sCredential.Username ?? "", _pwDb.MemoryProtection.ProtectUserName);
            // A null Name, Username or Password writes an empty string, whereas the fields after
            // these keep their value when null.
            SetEntry(pwEntry, PwDefs.PasswordField, sCredential.Password ?? "", _pwDb.MemoryProtection.ProtectPassword);
            SetEntry(pwEntry, PwDefs.NotesField, sCredential.Notes, _pwDb.MemoryProtection.ProtectNotes);
            SetEntry(pwEntry, "TOTPIssuer", sCredential.TOTPIssuer, _pwDb.MemoryProtection.ProtectTOTPIssuer);
            SetEntry(pwEntry, "TOTPSecret", sCredential.TOTPSecret, _pwDb.MemoryProtection.ProtectTOTPSecret);
            SetEntry(
                pwEntry, "TOTPDigits", sCredential.TOTPDigits.ToString(), _pwDb.MemoryProtection.ProtectTOTPDigits);
            SetEntry(
                pwEntry, "TOTPPeriod", sCredential.TOTPPeriod.ToString(), _pwDb.MemoryProtection.ProtectTOTPPeriod);
            SetEntry(
                pwEntry, "ViewTOTPSettings", sCredential.HasViewTOTPAccess.ToString(), _pwDb.MemoryProtection.ProtectViewTOTPAccess);
            SetEntry(
                pwEntry, "ModifyTOTPSettings", sCredential.HasModifyTOTPAccess.ToString(), _pwDb.MemoryProtection.ProtectModifyTOTPAccess);
            SetEntry(pwEntry, PwDefs.UrlField, sCredential.Url, _pwDb.MemoryProtection.ProtectUrl);
            SetCustomData(pwEntry, HasViewEntryPasswordAccess, sCredential.HasViewEntryPasswordAccess.ToString());


            if (sCredential.Expires != null)
            {
                pwEntry.Expires = true;
                pwEntry.ExpiryTime = sCredential.Expires.Value.DateTime;
            }

            // DateTimeOffset.MinValue marks a timestamp that was not sent; the local value is
            // kept.
            if (sCredential.Modified != DateTimeOffset.MinValue)
            {
                pwEntry.LastModificationTime = sCredential.Modified.DateTime;
            }

            if (sCredential.Created != DateTimeOffset.MinValue)
            {
                pwEntry.CreationTime = sCredential.Created.DateTime;
            }

            foreach (var item in sCredential.CustomUserFields)
            {
                DebugPrint("Custom field set: " + item.Key + "=" + item.Value);
                if (pwEntry.Strings.Exists(item.Key))
                {
                    pwEntry.Strings.Remove(item.Key);
                }
                pwEntry.Strings.Set(item.Key, new ProtectedString(false, item.Value));
            }
            // Associations and default sequence are cleared before the application fields below
            // rebuild them.
            pwEntry.AutoType.Clear();

            foreach (var item in sCredential.CustomApplicationFields)
            {
                DebugPrint("Application custom field set: " + item.Key);

                if (item.Key == "IconId")
                {
                    pwEntry.IconId = (PwIcon)Convert.ToInt32(item.Value);
                }
                else if (item.Key == "CustomIconId")
                {
                    var customIconId = new Guid(item.Value);
                    pwEntry.CustomIconUuid = new PwUuid(customIconId.ToByteArray());
                }
                else if (item.Key == "ForegroundColor")
                {
                    pwEntry.ForegroundColor = ColorTranslator.FromHtml(item.Value);
                }
                else if (item.Key == "BackgroundColor")
                {
                    pwEntry.BackgroundColor = ColorTranslator.FromHtml(item.Value);
                }
                else if (item.Key == "OverrideUrl")
                {
                    pwEntry.OverrideUrl = item.Value;
                }
                else if (item.Key.StartsWith("Tag "))
                {
                    //skip the tags -- we save them in a seperate part of the database
                }
                else if (item.Key == "AutoTypeEnabled")
                {
                    pwEntry.AutoType.Enabled = Convert.ToBoolean(item.Value);
                }
                else if (item.Key == "AutoTypeDefaultSequence")
                {
                    pwEntry.AutoType.DefaultSequence = item.Value;
                }
                else if (item.Key.StartsWith("AutoType:"))
                {
                    // Example: key "AutoType:Login" with value S1, separator, S2 adds two
                    // associations for window "Login"; a null value adds one association with an
                    // empty sequence.
                    var windowName = item.Key.Substring("AutoType:".Length);
                    var sequences = (item.Value ?? "").Split(new[] { AutotypeSeparator }, StringSplitOptions.None);
                    foreach (var sequence in sequences)
                    {
                        pwEntry.AutoType.Add(new AutoTypeAssociation(windowName, sequence));
                    }
                }
                else
                {
                    log.Warn("Warning: Field name from server not recognized: ");
                    DebugPrint("Warning: Field name from server not recognized: " + item.Key);
                }
            }

            pwEntry.Binaries.Clear();
            if (attachments != null)
            {
                foreach (var attachment in attachments)
                {
                    pwEntry.Binaries.Set(attachment.FileName, new ProtectedBinary(false, attachment.FileData));
                }
            }
            else if (sCredential.Attachments != null) //assuming somewhere in the client it's null instead, check each time
            {
                foreach (var attachment in sCredential.Attachments)
                {
                    // Placeholders have the listed size but only zero bytes; real contents are
                    // loaded by HandleBeforeAttachmentShown, by FillGroupAttachments before
                    // export, or through the attachments argument from HandlePreEntryEdit.
                    // Example: FileSize 3 gives three zero bytes.
                    var bytes = new List<byte>();
                    for (var i = 0; i < attachment.FileSize; i++)
                    {
                        bytes.Add(default);
                    }
                    pwEntry.Binaries.Set(attachment.FileName, new ProtectedBinary(false, bytes.ToArray()));
                }
            }

            pwEntry.Tags.Clear();
            foreach (var tag in sCredential.Tags)
            {
                pwEntry.Tags.Add(tag.Name);
            }


            // move entry to its parent group
            if (!parentPwGroup.EqualsGroup(pwEntry.ParentGroup, (PwCompareOptions.PropertiesOnly), MemProtCmpMode.Full))
            {
                // The entry moves only when its current parent differs from parentPwGroup by
                // properties. Removal from the old parent happens while suppression is still on,
                // so no server delete is sent, and a moved entry triggers a redraw after the
                // caller's flag is restored.
                if (pwEntry.ParentGroup != null)
                {
                    pwEntry.ParentGroup.Entries.Remove(pwEntry);
                    bEntryMoved = true;
                }

                parentPwGroup.AddEntry(pwEntry, true);
            }

            _eventsSuppressed = oldEventFlag;

            if (bEntryMoved)
            {
                MainForm.UpdateUI(false, null, false, null, true, null, true);
            }

        }

        /// <summary>
        /// Skips null values so the existing field stays; an empty string still overwrites it.
        /// </summary>
        private static void SetEntry(PwEntry pwe, string fieldName, string value, bool memoryProtection = default)
        {
            if (value != null)
            {
                pwe.Strings.Set(fieldName, new ProtectedString(memoryProtection, value));
            }
        }

        /// <summary>
        /// Skips null values so the existing CustomData value stays.
        /// </summary>
        private static void SetCustomData(PwEntry pwe, string fieldName, string value)
        {
            if (value != null)
            {
                pwe.CustomData.Set(fieldName, value);
            }
        }

        /// <summary>
        /// Builds the server form of a local folder; ParentId is Guid.Empty when parentGroup is
        /// null. For the root group every custom icon of the database is added as a "CustomIcon:"
        /// field, which is how SaveCustomIcons uploads them.
        /// </summary>
        private SCredentialGroup CopyPwGroupToSCredentialGroup(PwGroup group, PwGroup parentGroup)
        {
            var sCredentialGroup = new SCredentialGroup
            {
                Id = new Guid(group.Uuid.UuidBytes),
                Name = group.Name,
                Notes = group.Notes,
                Created = group.CreationTime,
                Expires = (group.Expires ? (DateTime?)group.ExpiryTime : null),
                Modified = group.LastModificationTime,
                ParentId = parentGroup == null ? Guid.Empty : new Guid(parentGroup.Uuid.UuidBytes),
            };

            if (!String.IsNullOrEmpty(group.DefaultAutoTypeSequence))
            {
                sCredentialGroup.CustomApplicationFields.Add("AutoTypeDefaultSequence", group.DefaultAutoTypeSequence);
            }
            // The icon number is formatted with the invariant culture, so the digits do not depend
            // on the user's culture settings.
            sCredentialGroup.CustomApplicationFields.Add("IconId", ((int)group.IconId).ToString(CultureInfo.InvariantCulture));
            if (group.CustomIconUuid != PwUuid.Zero)
            {
                var id = new Guid(group.CustomIconUuid.UuidBytes);
                sCredentialGroup.CustomApplicationFields.Add("CustomIconId", id.ToString());
            }

            if (group == _rootGroup)
            {
                SaveCustomIconsInRootGroup(sCredentialGroup);
            }

            return sCredentialGroup;
        }

        /// <summary>
        /// Copies a server folder onto a local group and registers its flags. When CustomUserFields
        /// is null it stops after name, Uuid and the modify flag, leaving notes, dates and icons
        /// untouched. For the root group, "CustomIcon:" fields load icons into the database, and
        /// the icon identifier is recomputed so that SaveCustomIcons sees no change.
        /// </summary>
        private void CopySCredentialGroupToPwGroup(SCredentialGroup group, PwGroup pwGroup)
        {
            pwGroup.Name = group.Name ?? "";
            pwGroup.Uuid = new PwUuid(group.Id.ToByteArray());

            var groupMetaInfo = CreateItemMetaInformation(group.Id);
            if (group.CommentPrompts == null)
            {
                group.CommentPrompts = new SCommentPrompt();
            }

            groupMetaInfo.Add(HasModifyEntriesAccess, group.HasModifyEntriesAccess);

            if (group.CustomUserFields == null)
            {
                return;
            }

            pwGroup.Notes = group.Notes ?? "";
            if (group.Expires != null)
            {
                pwGroup.Expires = true;
                pwGroup.ExpiryTime = group.Expires.Value.DateTime;
            }

            if (group.Modified != DateTimeOffset.MinValue)
            {
                pwGroup.LastModificationTime = group.Modified.DateTime;
            }

            if (group.Created != DateTimeOffset.MinValue)
            {
                pwGroup.CreationTime = group.Created.DateTime;
            }

            // Local groups have no place for custom user fields, so each one is only logged.
            foreach (var item in group.CustomUserFields)
            {
                DebugPrint("Custom field set: " + item.Key + "=" + item.Value);
                log.Warn("Warning: Field name from server not recognized: " + item.Key);
                DebugPrint("Warning: Field name from server not recognized: " + item.Key);
            }

            foreach (var item in group.CustomApplicationFields)
            {
                log.Debug("Application custom field set: " + item.Key);
                DebugPrint("Application custom field set: " + item.Key);
                if (item.Key == "IconId")
                {
                    pwGroup.IconId = (PwIcon)Convert.ToInt32(item.Value);
                }
                else if (item.Key == "CustomIconId")
                {
                    var customIconId = new Guid(item.Value);
                    pwGroup.CustomIconUuid = new PwUuid(customIconId.ToByteArray());
                }
                else if (pwGroup == _rootGroup && item.Key.StartsWith("CustomIcon:"))
                {
                    LoadCustomIcon(item.Key, Convert.FromBase64String(item.Value));
                }
                else if (item.Key == "AutoTypeDefaultSequence")
                {
                    pwGroup.DefaultAutoTypeSequence = item.Value;
                }
                else
                {
                    log.Warn("Warning: Field name from server not recognized.");
                    DebugPrint("Warning: Field name from server not recognized: " + item.Key);
                }
            }

            if (pwGroup == _rootGroup)
            {
                _currentCustomIconsHashIdentifier = ComputeCustomIconsHashIdentifier();
            }
        }

        /// <summary>
        /// Closing the icon picker is when added or removed custom icons are detected and uploaded.
        /// </summary>
        private void HandleIconPickerFormClose(object sender, EventArgs e)
        {
            DebugPrint("HandleIconPickerFormClose");
            SaveCustomIcons();
        }

        /// <summary>
        /// Compares the current icon identifier with the last known one and uploads the root
        /// folder's icon set only when they differ. The stored identifier is updated before the
        /// upload, so a failed upload is not repeated at the next close.
        /// </summary>
        private void SaveCustomIcons()
        {
            var identifier = ComputeCustomIconsHashIdentifier();
            if (_currentCustomIconsHashIdentifier == identifier)
            {
                log.Debug("Custom icons have not been added/deleted. No save necessary.");
                DebugPrint("Custom icons have not been added/deleted. No save necessary.");
            }
            else
            {
                _currentCustomIconsHashIdentifier = identifier;
                log.Debug("Saving custom icons.");
                DebugPrint("Saving custom icons. (they have been changed)");
                var sCredentialGroup = CopyPwGroupToSCredentialGroup(_rootGroup, null);

                try
                {
                    RestCallWrapper(() =>
                    {
                        _client.UpdateCustomIcons(sCredentialGroup);
                    });
                }
                catch (PassManAuthException)
                {
                    //Handled in RestCallWrapper
                }
                catch (UnableToConnectException)
                {
                    //Handled in RestCallWrapper
                }
            }
        }

        private void SaveCustomIconsInRootGroup(SCredentialGroup sCredentialRootGroup)
        {
            foreach (var icon in _pwDb.CustomIcons)
            {
                var uuid = new Guid(icon.Uuid.UuidBytes);
                sCredentialRootGroup.CustomApplicationFields.Add("CustomIcon:" + uuid, Convert.ToBase64String(icon.ImageDataPng));
            }
        }

        /// <summary>
        /// Parses the GUID after "CustomIcon:" and adds the icon, or replaces an existing icon with
        /// that id when its PNG bytes differ; identical bytes leave it in place. new Guid throws on
        /// a malformed key.
        /// </summary>
        private void LoadCustomIcon(string fieldKey, byte[] fieldValue)
        {
            log.Debug("Loading custom icon...");

            // parse fieldKey: CustomIcon:guid
            var prefixLength = "CustomIcon:".Length;
            var guidString = fieldKey.Substring(prefixLength);
            var serverIconId = new Guid(guidString);

            var uuid = new PwUuid(serverIconId.ToByteArray());
            var existingCustomIcon = _pwDb.CustomIcons.Find(ci => ci.Uuid.Equals(uuid));
            if (existingCustomIcon != null)
            {
                if (existingCustomIcon.ImageDataPng.SequenceEqual(fieldValue))
                {
                    // icon is unchanged
                    return;
                }
                _pwDb.CustomIcons.Remove(existingCustomIcon);
                existingCustomIcon = new PwCustomIcon(new PwUuid(serverIconId.ToByteArray()), fieldValue);
                _pwDb.CustomIcons.Add(existingCustomIcon);
                return;
            }
            existingCustomIcon = new PwCustomIcon(new PwUuid(serverIconId.ToByteArray()), fieldValue);
            _pwDb.CustomIcons.Add(existingCustomIcon);
        }

        /// <summary>
        /// Concatenates the hex UUIDs of all custom icons in list order. Only the set and order of
        /// ids affect it, so changed image data under the same id gives the same string. Example:
        /// icons A then B give A's hex followed by B's hex.
        /// </summary>
        private string ComputeCustomIconsHashIdentifier()
        {
            var stringBuilder = new StringBuilder();
            foreach (var customIcon in _pwDb.CustomIcons)
            {
                stringBuilder.Append(customIcon.Uuid.ToHexString());
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Time HandlePreEntryEdit ran; null when no edit dialog has started or after
        /// HandlePostEntryEdit.
        /// </summary>
        private DateTimeOffset? _startOfLastEntryEdit = null;
        private int _editDialogPasswordFetchCount = 0; // Needed while we first suppress, then process events.  The very initial load on the edit-dialog calls down to the event-subscriber twice.
        // In either case where permissions prohibit use of the edit-window, we must subscribe-disable/nuke the data---so that any suppressed event trigger will not commit a null password, for instance
        private bool IsEditDialogLoading
        {
            get
            {
                // True for 120 seconds after the edit dialog started. Example: with a start at
                // time t, a read at t + 30 s counts as loading, while a read at t + 121 s does
                // not.
                return _startOfLastEntryEdit != null && DateTimeOffset.Now < (((DateTimeOffset)_startOfLastEntryEdit).AddSeconds(120));
            }
        }

        /// <summary>
        /// Prepares the edit dialog: resets the password read count and starts the loading window.
        /// Offline, every entry dialog is read-only. Online, the selected entry is fetched again
        /// with its attachments and rewritten locally, and the dialog becomes read-only without
        /// modify access or password-view permission. Server failures or missing view access leave
        /// the entry as it was.
        /// </summary>
        private void HandlePreEntryEdit(object sender, EventArgs e)
        {
            if (_eventsSuppressed)
                return; 
            _editDialogPasswordFetchCount = 0;
            _startOfLastEntryEdit = DateTimeOffset.Now;
            // don't update database if working offline or suppressed events.
            if (_offlineMode)
            {
                // Having considered handling this at the listener-handlers (functions HandleStringsChanged, HandleStringRead), it seemed insufficient.  
                // It would not protect the underlying field from the scenario opening the entry while in online mode, and then disconnecting.  
                // For instance, all of the fields that are supposed to be cleared -- the password field -- Are Actually cleared. 

                MainForm.MakeEntryFormsReadOnly = true;
                return;
            }

            PwEntry pwEntry = MainForm.GetSelectedEntry(false);
            if (pwEntry == null)
                return;
            var entryId = new Guid(pwEntry.Uuid.UuidBytes);
            SCredential sCredential = null;
            try
            {
                RestCallWrapper(() =>
                    {
                        sCredential = _client.GetCredential(entryId);
                    }
                );
                RestCallWrapper(() =>
                {
                    OnlineAttachmentCache = _client.GetAttachments(entryId);
                });
            }
            catch (Exception)
            {
                return;
            }
            if (sCredential == null)
                return;
            if (!CheckPermission(entryId, HasViewEntryContentsAccess))
                return;

            PwGroup group = _guidToGroupMapping[sCredential.GroupId];
            // Passing OnlineAttachmentCache gives the entry its real attachment contents for the
            // duration of the edit.
            CopySCredentialToPwEntry(sCredential, pwEntry, group, OnlineAttachmentCache);
            if (!CheckPermission(entryId, HasModifyEntriesAccess) || !CheckViewEntryPasswordPermission(pwEntry.CustomData))
                MainForm.MakeEntryFormsReadOnly = true;
        }

        /// <summary>
        /// Ends the loading window, clears read-only mode and drops the attachment cache; while
        /// suppressed it does nothing, leaving them set.
        /// </summary>
        private void HandlePostEntryEdit(object sender, EventArgs e)
        {
            if (_eventsSuppressed)
                return; 
            OnlineAttachmentCache = null;
            _startOfLastEntryEdit = null;
            MainForm.MakeEntryFormsReadOnly = false;
        }

        /// <summary>
        /// Asks the server whether the user may add an entry to the selected folder. A refusal or
        /// any failure sets DisplayAddEntryForm to false and shows the reason; HandlePostEntryAdd
        /// sets it back to true.
        /// </summary>
        private void HandlePreEntryAdd(object sender, EventArgs e)
        {
            if (!_connectedToServer || _eventsSuppressed)
            {
                return;
            }

            var parentGroup = MainForm.GetSelectedGroup();
            if (parentGroup == null)
            {
                return;
            }

            var parentGroupId = new Guid(parentGroup.Uuid.UuidBytes);
            var canAddEntry = false;
            var message = string.Empty;
            try
            {
                RestCallWrapper(() =>
                {
                    canAddEntry = _client.GetCanUserAddEntry(parentGroupId);
                });
            }
            catch (UnableToConnectException)
            {
                canAddEntry = false;
                message = "Cannot connect to server";
            }
            catch (Exception ex)
            {
                canAddEntry = false;
                message = ex.Message;
            }

            if (canAddEntry)
            {
                return;
            }

            MainForm.DisplayAddEntryForm = false;

            MessageBox.Show(
                string.Format(
                    "Access denied. \"{0}\" does not currently have the ability to create an entry in parent folder \"{1}\":\n{2}",
                    _userName, parentGroup.Name, message));
        }

        private void HandlePostEntryAdd(object sender, EventArgs e)
        {
            if (_eventsSuppressed)
            {
                return;
            }

            MainForm.DisplayAddEntryForm = true;
        }

        /// <summary>
        /// Offline, group dialogs open read-only; HandlePostGroupEdit clears the flag after every
        /// group edit.
        /// </summary>
        private void HandlePreGroupEdit(object sender, EventArgs e)
        {
            // don't update database if working offline.
            if (_offlineMode)
            {
                MainForm.MakeGroupFormsReadOnly = true;
            }
        }

        private void HandlePostGroupEdit(object sender, EventArgs e)
        {
            MainForm.MakeGroupFormsReadOnly = false;
        }

        /// <summary>
        /// Same check as HandlePreEntryAdd for new folders, using DisplayAddGroupForm, which
        /// HandlePostGroupAdd restores.
        /// </summary>
        private void HandlePreGroupAdd(object sender, EventArgs e)
        {
            if (!_connectedToServer || _eventsSuppressed)
            {
                return;
            }

            var parentGroup = MainForm.GetSelectedGroup();
            if (parentGroup == null)
            {
                return;
            }

            var parentGroupId = new Guid(parentGroup.Uuid.UuidBytes);
            var canAddGroup = false;
            var message = string.Empty;
            try
            {
                RestCallWrapper(() =>
                {
                    canAddGroup = _client.GetCanUserAddGroup(parentGroupId);
                });
            }
            catch (UnableToConnectException)
            {
                canAddGroup = false;
                message = "Cannot connect to server";
            }
            catch (Exception ex)
            {
                canAddGroup = false;
                message = ex.Message;
            }

            if (canAddGroup)
            {
                return;
            }

            MainForm.DisplayAddGroupForm = false;

            MessageBox.Show(
                string.Format(
                    "Access denied. \"{0}\" does not currently have the ability to to create a group in parent folder \"{1}\":\n{2}",
                    _userName, parentGroup.Name, message));
        }

        private void HandlePostGroupAdd(object sender, EventArgs e)
        {
            if (_eventsSuppressed)
            {
                return;
            }

            MainForm.DisplayAddGroupForm = true;
        }
        #endregion

        #region Password Server Helpers

        /// <summary>
        /// Create and register an empty PasswordServer meta information dictionary for the item.
        /// </summary>
        /// <param name="id">The item Id.</param>
        /// <returns>The new meta information dictionary.</returns>
        private Dictionary<string, bool> CreateItemMetaInformation(Guid id)
        {
            var metaInfo = new Dictionary<string, bool>();
            // Dictionary.Add throws ArgumentException when flags for id already exist, so callers
            // remove the old set first or use it only for new ids.
            _itemMetaInformation.Add(id, metaInfo);
            return metaInfo;
        }
        /// <summary>
        /// Get the PasswordServer permissions dictionary for the credential.
        /// </summary>
        /// <param name="id">The credential Id.</param>
        /// <returns>The PasswordServer permission dictionary.</returns>
        private Dictionary<string, bool> GetItemMetaInformation(Guid id)
        {
            _itemMetaInformation.TryGetValue(id, out var info);
            return info;
        }

        /// <summary>
        /// Check the credential's PasswordServer permissions for a value.
        /// </summary>
        /// <param name="credentialId">The credential Id.</param>
        /// <param name="permissionName">The permission name.</param>
        /// <param name="defaultPermission">The default value to assume when permission is unknown.</param>
        /// <returns>TRUE if permission exists and is TRUE, 
        /// FALSE if permission exists and is FALSE, 
        /// and the value of defaultPermission if the permission does not exist.</returns>
        private bool CheckPermission(Guid credentialId, string permissionName, bool defaultPermission = true)
        {
            var metaInfo = GetItemMetaInformation(credentialId);
            if (metaInfo == null)
            {
                return defaultPermission;
            }

            if (metaInfo.TryGetValue(permissionName, out var permission))
            {
                return permission;
            }

            return defaultPermission;
        }

        /// <summary>
        /// Action names passed to CheckCommentRequirement, which sends them to the server's comment
        /// requirement check.
        /// </summary>
        private struct CommentActions
        {
            public const string ViewEntryPassword = "ViewEntryPassword";
            public const string ModifyEntries = "ModifyEntries";
            public const string ModifyFolderNames = "ModifyFolderNames";
            public const string DeleteEntries = "ModifyEntries";
            public const string DeleteFolders = "ModifyEntries";
            public const string MoveEntries = "MoveEntries";
            public const string MoveFolders = "MoveFolders";
            public const string ViewOffline = "ViewOffline";
        }

        /// <summary>
        /// Check the server for a user comment prompt for a credential and action.
        /// </summary>
        /// <param name="credentialId">The credential object id associated with the action.</param>
        /// <param name="actionName">The name of the action being executed by the user.</param>
        /// <param name="defaultRequirement">The default value to use when the server call fails.</param>
        /// <returns>True if the action requires a comment, and False otherwise.</returns>
        private bool CheckCommentRequirement(Guid credentialId, string actionName, bool defaultRequirement = false)
        {
            // Offline, no comment is required because nothing is sent. An authentication failure
            // falls back to defaultRequirement, while connection and web errors propagate to the
            // caller.
            if (_offlineMode)
            {
                return false;
            }

            var commentRequired = defaultRequirement;
            try
            {
                RestCallWrapper(() =>
                {
                    commentRequired = _client.IsCommentRequired(credentialId, actionName);
                });
            }
            catch (PassManAuthException)
            {
                commentRequired = defaultRequirement;
            }

            return commentRequired;
        }

        private void HandleDuplicateEntryPostDialogLoad(object sender, EventArgs e)
        {
        }

        private void HandleDuplicateGroupPostDialogLoad(object sender, EventArgs e)
        {
            // After a group is duplicated, the whole tree is compared with the live maps, and
            // every unmapped folder and entry is uploaded.
            DumpAllToServer(_rootGroup, _guidToGroupMapping, _guidToEntryMapping);
        }

        private static void DebugPrint(string text)
        {

        }

        /// <summary>
        /// The PassMan.Client.PassManClient throws several exceptions that need to be handled.  This wrapper executes and handles all those cases.
        /// </summary>
        private void RestCallWrapper(Action action, ExceptionHandlerType exceptionHandler = null)
        {
            // When HandleWebException returns true on the first run, the call is made once more;
            // a second failure is handled as any other.
            const int retryLimit = 2;
            // At most retryLimit attempts. Authentication and connection errors are first handled
            // (lock, offline switch or exit) and then rethrown. Web errors go to
            // HandleWebException, and true means try again. If that answer comes on the last
            // attempt, the loop ends and the wrapper returns without an exception.
            var needsRetry = true;
            for (var i = 1; i <= retryLimit && needsRetry == true; i++)
            {
                needsRetry = false;
                try
                {
                    action();
                }
                catch (PassManAuthException ex)
                {
                    //Because we can't be sure of where the lock out is going to occur.
                    //just catch it every time it's thrown.
                    //There's no need to catch just at the places we deemed necessary,
                    //because we will catch wherever it is thrown anyway.
                    HandlePassManAuthException(action, ex);
                    throw;
                }
                catch (UnableToConnectException)
                {
                    HandleUnableToConnectException(action);
                    throw;
                }
                catch (WebException e)
                {
                    if (HandleWebException(action, e, exceptionHandler, i))
                    {
                        needsRetry = true;
                        continue;
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Locks the workspace only when the failing call came from ConnectToPasswordServer and
        /// nothing is locked yet; clicking the Lock menu item runs KeePass's own lock, which raises
        /// FileLocking.
        /// </summary>
        private void HandlePassManAuthException(Action action, PassManAuthException passManAuthException)
        {
            if (IsActionConnectToServer(action))
            {
                log.Debug("PassManAuthException caught attempting to lock the workspace.");
                DebugPrint("PassManAuthException caught attempting to lock the workspace.");
                if (!MainForm.IsFileLocked(null))
                {
                    MainForm.MenuFileLock.PerformClick();
                }
            }
        }

        /// <summary>
        /// Tells the user whether an existing connection was lost or none was made. Without a
        /// usable cache KeePass exits, except during login. With a cache and no loaded offline
        /// session, the cache is opened, and KeePass exits if the session is then neither offline
        /// nor connected. CanLoginOffline runs twice and may delete an expired cache.
        /// </summary>
        private void HandleUnableToConnectException(Action action)
        {
            if (_connectedToServer)
            {
                MessageBox.Show("Connection to Pleasant Password Server was lost.  Please check your internet connection");
            }
            else
            {
                MessageBox.Show("Could not connect to Pleasant Password Server.  Please check your internet connection.");
            }

            if (!CanLoginOffline(out _) && !IsActionConnectToServer(action))
            {
                MainForm.ExitApplication();
            }
            else if (CanLoginOffline(out _) && !_inOfflineMode)
            {
                ConnectOffline();
                if (!_offlineMode && !_connectedToServer)
                {
                    MainForm.ExitApplication();
                }
            }
        }

        /// <summary>
        /// Decides whether RestCallWrapper tries again. A custom handler returning true wins.
        /// Otherwise an inner web error response is inspected: a 409 with the incompatible-version
        /// header exits KeePass, and a 401 clears the token and asks for one retry on the first
        /// attempt. Other cases show the message, reload the tree unless the call came from
        /// Refresh, and calls from DumpAllToServer end in TrialLimitDuringDumpAllException.
        /// </summary>
        private bool HandleWebException(Action action, WebException exception, ExceptionHandlerType exceptionHandler, int executionCount)
        {
            if (exceptionHandler != null && exceptionHandler(exception))
                return true;

            var actionName = GetActionNameSafe(action);
            log.Error("Exception in RestCallWrapper: " + exception.Message + actionName);
            if (exception.InnerException != null)
            {
                try
                {
                    // Only an inner WebException carries the HTTP response here; other inner types
                    // throw InvalidCastException, caught below, and skip this inspection.
                    var errorResponse = (HttpWebResponse)((WebException)exception.InnerException).Response;
                    if (errorResponse == null)
                    {
                        log.ErrorException("Could not complete request", exception.InnerException);
                        MessageBox.Show("There was an error completing the request.  Please refer to your KeePass Logs for more information.");
                    }
                    else if (errorResponse.StatusCode == HttpStatusCode.Conflict &&
                             "incompatible_version".Equals(errorResponse.Headers.Get("X-Pleasant-Client-Conflict")))
                    {
                        MessageBox.Show("The version of Pleasant Password Server is incompatible with this version of KeePass for Pleasant Password Server. Please upgrade to the newest version of Pleasant Password Server.");
                        MainForm.ExitApplication();
                    }
                    else if (errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        _client.ClearToken(true);
                        if (executionCount == 1)
                        {
                            return true;
                        }
                    }
                }
                catch (InvalidCastException) { }
            }
            MessageBox.Show(exception.Message);
            if (!actionName.Contains("Refresh"))
            {
                Refresh();
            }

            if (actionName.Contains("DumpAllToServer"))
            {
                log.Error("Could not DumpAllToServer: " + exception);
                throw new TrialLimitDuringDumpAllException();
            }
            return false;
        }

        private static string GetActionNameSafe(Action action)
        {
            try
            {
                var actionName = GetActionName(action);
                return " (source: " + actionName + ")";
            }
            catch (Exception e)
            {
                return "";
            }
        }

        private static string GetActionName(Action action)
        {
            // Keeps the text between the first '<' and the last '>' of the delegate's method name.
            // Example: "<Refresh>b__0" gives "Refresh"; a name without brackets is returned
            // unchanged.
            var actionName = Regex.Replace(action.Method.Name, @"<(.*)>.*", "$1");
            return actionName;
        }

        private static bool IsActionConnectToServer(Action action)
        {
            string actionName;
            try
            {
                actionName = GetActionName(action);
            }
            catch (Exception e)
            {
                actionName = "";
            }

            // Exact comparison, so only calls declared in ConnectToPasswordServer count as
            // connection actions.
            return (actionName == "ConnectToPasswordServer");
        }

        /// <summary>
        /// Remember a folder's expand state to be restored later in refresh.
        /// </summary>
        /// <param name="group">The password folder to save the state of.</param>
        private void StoreFolderExpandState(PwGroup group)
        {
            // A call on the root clears the old states first, so folders that no longer exist are
            // forgotten; a call on a subfolder only updates that branch.
            if (Equals(group, _rootGroup))
            {
                FolderExpandStateMapping.Clear();
            }
            FolderExpandStateMapping[new Guid(group.Uuid.UuidBytes)] = group.IsExpanded;
            foreach (var subGroup in group.Groups)
            {
                StoreFolderExpandState(subGroup);
            }
        }

        private static string GetUniqueDeviceId()
        {
            // Builds the device part of the cache key: the ProcessorID of every processor and the
            // SerialNumber of every baseboard, read through the Windows management classes and
            // appended in enumeration order after a fixed prefix. If a query fails, the values
            // gathered so far are used, so the result may be just the prefix. A change in either
            // value makes an earlier cache unreadable.
            var cpuInfo = String.Empty;
            var motherboardInfo = String.Empty;
            try
            {
                var mcpu = new ManagementClass("win32_processor");
                foreach (var o in mcpu.GetInstances())
                {
                    var managementObject = (ManagementObject)o;
                    cpuInfo += managementObject.Properties["ProcessorID"].Value.ToString();
                }
                var mmb = new ManagementClass("win32_baseboard");
                foreach (var o in mmb.GetInstances())
                {
                    var managementObject = (ManagementObject)o;
                    motherboardInfo += managementObject.Properties["SerialNumber"].Value.ToString();
                }
            }
            catch (Exception) { }// Ignore any exception thrown.  Just return what was collected.

            return "PleasantKeepassUID" + cpuInfo + motherboardInfo;
        }

        #endregion

        private bool CheckViewEntryPasswordPermission(StringDictionaryEx customData)
        {
            // Reads the text flag written by SetCustomData; only the exact text "True" grants
            // access, and a missing value denies it.
            return customData.Get(HasViewEntryPasswordAccess) == "True";
        }

        /// <summary>
        /// Thrown by HandleWebException for failures in calls from DumpAllToServer;
        /// HandleImportCompleted catches it and continues to the redraw.
        /// </summary>
        private class TrialLimitDuringDumpAllException : Exception { }

        /// <summary>
        /// Thrown by ValidateServerAttachments after it has shown its own message, so the handlers
        /// catch it without showing another.
        /// </summary>
        private class InvalidAttachmentsException : Exception { }
    }

}
