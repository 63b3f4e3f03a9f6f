/*
 * Defines the two states a support license can have: active or blocked.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using BelriNix.Application.Abstractions;

namespace BelriNix.Infrastructure.Online;

public enum SupportLicenseStatus { Active, Blocked }
