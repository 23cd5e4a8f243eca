global using System.Runtime.Versioning;
global using Splat;
global using TaskRecorder.Shared.Contracts;
