/*
 * Immutable value pairing a data string with two flags that default to false; equality compares
 * all three fields.
 */
namespace Zenrenor.App.Design;

public readonly record struct IconPath(string Data, bool Filled = false, bool FollowsStroke = false);
