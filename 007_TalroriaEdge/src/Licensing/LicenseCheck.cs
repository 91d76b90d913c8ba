/*
 * Carries one license check's outcome, with its failure reason and optional payload.
 */
using Talroria.Contracts;

namespace Talroria.Edge.Licensing;

public sealed record LicenseCheck(
	bool Authentic,
	LicenseState State,
	LicenseFailure Failure,
	string Reason,
	LicensePayload? Payload);
