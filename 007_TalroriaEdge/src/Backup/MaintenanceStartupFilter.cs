/*
 * Adds the maintenance middleware before any later stage by registering it ahead of the rest of
 * the startup chain.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Talroria.Edge.Backup;

internal sealed class MaintenanceStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        => app => { app.UseMiddleware<MaintenanceMiddleware>(); next(app); };
}
