/*
 * Immutable positional records carrying chat, memory and assistant-state data between client and
 * server; they hold values only and contain no logic.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Client.Api;

/// <summary>
/// Records compare by value, so two messages with identical fields are equal.
/// </summary>
public sealed record ValnenoMessage(long Id, bool FromUser, string Text, string Source, string Mood, DateTime CreatedAt);
public sealed record ValnenoHistory(IReadOnlyList<ValnenoMessage> Messages, string Brain, string BrainProblem, bool Awake);
public sealed record ValnenoReply(string Text, string Mood, IReadOnlyList<string> Actions, bool Asleep);
public sealed record ValnenoMemory(long Id, string Kind, string Content, DateTime CreatedAt);
public sealed record ValnenoMemories(IReadOnlyList<ValnenoMemory> Memories);
/// <summary>
/// ReadingStoryId is nullable, so a state may carry no story at all.
/// </summary>
public sealed record ValnenoState(bool Awake, int IdleMinutes, string Brain, long? ReadingStoryId);
