/*
 * Declares immutable records for staff PIN change outcomes, manager PIN checks and an offline
 * manager verifier snapshot.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed record StaffPinChangeResult(bool Ok, string Message, bool MustChangePin = false);
/// <summary>
/// ManagerUserId and ManagerName may be omitted, leaving 0 and an empty name.
/// </summary>
public sealed record ManagerPinVerificationResult(bool Ok, string Message, int ManagerUserId = 0, string ManagerName = "");
public sealed record OfflineManagerPinVerifier(int UserId, string UserName, string Verifier);
/// <summary>
/// Record equality compares Managers by list reference, not by its contents.
/// </summary>
public sealed record ManagerPinSnapshotResult(bool Ok, string OfflineValidUntil, long RegistrationGeneration, IReadOnlyList<OfflineManagerPinVerifier> Managers, string Message = "");
public sealed record OfflineManagerAuthorization(int UserId, string UserName);
