using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// A detected cloud-sync folder — a synced client folder (Google Drive, OneDrive,
/// Dropbox or iCloud) that looks writable, so "Cloud sync" can target it.
/// </summary>
public record CloudSyncFolderDto(
    string Provider,   // google-drive · onedrive · dropbox · icloud
    string Label,      // provider display name
    string Path,       // absolute local path
    string Source,     // where we found it (registry / OneDrive env / default path …)
    bool Exists,
    bool Writable,
    string Note);      // null when fine

/// <summary>
/// Snapshot of the "Cloud sync" off-site feature — a daily encrypted backup copied
/// into the user's own cloud-drive folder, together with the detected sync folders.
/// </summary>
public record CloudBackupStatusDto(
    bool Entitled,
    bool Enabled,
    string Provider,        // null → not configured
    string Label,           // provider display name; null when not configured
    string Path,            // null → not configured
    bool Available,         // provider detected as installed
    string Note,            // why not configured / what is missing; null when fine
    bool EncryptScheduled,
    bool PassphraseStored,
    // False when the stored passphrase exists but cannot be decrypted by the
    // current account.
    bool PassphraseReadable,
    // True when the scheduled backup runs as a service rather than as the
    // logged-in user.
    bool RunningAsService,
    string AccountName,
    string AccountNote,
    List<CloudSyncFolderDto> Detected);
