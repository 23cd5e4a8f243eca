/*
 * Pairs an element's name with its XPath settings as an immutable record with value equality.
 */
using TaskRecorder.Shared.Models.XPath;

namespace TaskRecorder.Core.Models;

public sealed record ElementInformation(string Name, XPathSettings XPathSettings);
