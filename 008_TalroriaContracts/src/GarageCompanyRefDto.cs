/*
 * Pairs a company's id with its name as a compact reference.
 */
using System;

namespace Talroria.Contracts;

public record GarageCompanyRefDto(Guid Id, string Name);
