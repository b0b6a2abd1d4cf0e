namespace Zenrenor.App.Services;

/// <summary>
/// What an administrator has decided for this machine or account (tickets
/// 33–36) — and nothing but that. <see cref="None"/> answers exactly as
/// though there were no policy mechanism (ARCHITECTURE.md §0: policy is opt-in,
/// and the person's own setting is the default, not this type).
/// </summary>
/// <remarks>
/// <para>The direction's line is kept: administration controls nothing about
/// capture itself. None of these can reach what lands on the clipboard, what a
/// person is sent, what file a shot is, or whether a scroll means what it says
/// — and <see cref="StorageFolder"/> is confined to where the outcome goes,
/// never what it is.</para>
/// </remarks>
public sealed record ManagedPolicy
{
    /// <summary>The shared policy that administers nothing.</summary>
    public static ManagedPolicy None { get; } = new();

    /// <summary>要求7: 管理者が指定する保存フォルダ。ロックされていなければ本人の選択が優先。null＝未設定。</summary>
    public string? StorageFolder { get; init; }

    /// <summary>When set, <see cref="StorageFolder"/> cannot be overlaid by a person choice.</summary>
    public bool StorageFolderLocked { get; init; }


    /// <summary>要求6: 常時バッファの使用可否。false＝使わない。</summary>
    public bool RollingBufferAllowed { get; init; } = true;

    /// <summary>
    /// Whether "a shot is Print Screen" is administered. Null when it is not:
    /// then the person's own toggle decides. True takes Print Screen over;
    /// false hands it back when this process had released it.
    /// </summary>
    public bool? PrintScreenTakeover { get; init; }

    /// <summary>要求14: 管理者が指定するフォルダ。null＝未設定。</summary>
    public string? FleetBeaconFolder { get; init; }

    /// <summary>要求13: PIIゲート強制。</summary>
    public bool PiiGateLocked { get; init; }


    /// <summary>要求11: 更新チャンネル。既定は "stable"。</summary>
    public string? UpdateChannel { get; init; } = "stable";

    /// <summary>要求10: 自動更新許否。</summary>
    public bool UpdatesEnabled { get; init; } = true;




    /// <summary>要求12: 管理者による更新設定のロック。</summary>
    public bool UpdatesLockedByPolicy { get; init; }

    /// <summary>要求10: 更新フィードのアドレス。null＝既定。</summary>
    public string? UpdateFeedAddress { get; init; }

    /// <summary>要求15: 管理済 — キー存在で判定、値は0/1。</summary>
    public bool PrintScreenIsManaged => PrintScreenTakeover.HasValue;

    /// <summary>Whether any administration is in force. Exposed so a settings
    /// panel can show a statement without every member being inspected.</summary>
    public bool AnyInForce =>
        StorageFolder != null || !RollingBufferAllowed || PrintScreenIsManaged
            || FleetBeaconFolder != null || PiiGateLocked;

    /// <summary>
    /// Where the finished outcome is written: the administered folder when one
    /// is locked in, otherwise the person's chosen folder when they have one,
    /// otherwise the administered folder as a default, otherwise the product's
    /// default.
    /// </summary>
    public string EffectiveStorageFolder(string? userChoice, string fallback)
    {
        // A locked administered folder wins over everything, even a person's choice. A blank
        // StorageFolder counts as unset, so the lock has no effect without a folder.
        if (!string.IsNullOrWhiteSpace(StorageFolder) && StorageFolderLocked) return StorageFolder;
        // Without a lock, the person's own non-blank choice wins over the administered folder.
        if (!string.IsNullOrWhiteSpace(userChoice)) return userChoice;
        // An unlocked administered folder only serves as the default when the person has chosen
        // nothing.
        if (!string.IsNullOrWhiteSpace(StorageFolder)) return StorageFolder;
        // With neither folder set, the caller's fallback is returned unchanged. For example,
        // (null, "~/Pictures") gives "~/Pictures" when no policy folder exists.
        return fallback;
    }

    /// <summary>
    /// Whether the start-on-login question should be asked this launch: only
    /// when the rolling buffer is allowed, the person was using it, and it is
    /// not already running.
    /// </summary>
    /// <remarks>Shared by both platforms rather than living in either
    /// <c>FirstRun</c>. It is the wiring rather than the display, so it
    /// belongs in the App library.</remarks>
    public bool ShouldOfferRollingBufferResume(bool wasOnAtExit, bool alreadyRunning)
        => RollingBufferAllowed && wasOnAtExit && !alreadyRunning;

    /// <summary>
    /// What should happen to Print Screen on startup under administration:
    /// taken over when the administrator requires it, given back when the
    /// administrator forbids it and this process had released it, otherwise
    /// nothing.
    /// </summary>
    public PrintScreenPolicyAction PrintScreenStartupAction(bool releasedByUs) => PrintScreenTakeover switch
    {
        true => PrintScreenPolicyAction.TakeOver,
        false when releasedByUs => PrintScreenPolicyAction.GiveBack,
        _ => PrintScreenPolicyAction.Nothing
    };

    /// <summary>
    /// Whether an outcome is sent through the PII gate before leaving the
    /// machine — the administrator's pin, or the person's own setting when it
    /// is not pinned.
    /// </summary>
    public bool ShouldScanBeforeSharing(bool userSetting) => PiiGateLocked || userSetting;
}
