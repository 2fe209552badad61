/*
 * Answers yes or no for a topic name; with several handlers attached, only the last result is
 * returned.
 */
namespace TORREBEX.Communication;

public delegate bool WhetherUseThreadPoolHandler(string topicName);
