/*
 * Keeps a two-way index of subscriptions: subscribersById maps an integer topic key to the
 * subscribers of that key, and subscriptionsBySubscriber maps each subscriber to its TopicEntry
 * objects. Subscribe writes both maps, keying the first by topic.GetKey(), and Unsubscribe removes
 * from both. The query methods only read the maps. Dispose clears and nulls both maps, so no other
 * method may be called after it.
 */
namespace Routing
{
    using TORREBEX.Communication;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using TopicModel;

    internal class SubscriptionRouter : IDisposable
    {
        /// <summary>
        /// The key is a TopicEntry.GetKey() value, and each list holds a subscriber at most once
        /// because AddSubscriber checks Contains before adding.
        /// </summary>
        internal IDictionary<int, List<IMC2Subscriber>> subscribersById;
        /// <summary>
        /// This is the reverse index; each list holds no two entries that List.Contains treats as
        /// equal.
        /// </summary>
        internal IDictionary<IMC2Subscriber, List<TopicEntry>> subscriptionsBySubscriber;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SubscriptionRouter()
        {
            this.subscribersById = new Dictionary<int, List<IMC2Subscriber>>(10);
            this.subscriptionsBySubscriber = new Dictionary<IMC2Subscriber, List<TopicEntry>>(10);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (this.subscribersById != null)
            {
                this.subscribersById.Clear();
                this.subscribersById = null;
            }
            if (this.subscriptionsBySubscriber != null)
            {
                this.subscriptionsBySubscriber.Clear();
                this.subscriptionsBySubscriber = null;
            }
        }

        /// <summary>
        /// Builds a new list holding entry.Clone() of each stored entry in stored order, so adding
        /// or removing items in the result leaves the stored list unchanged; an unknown subscriber
        /// gets null, not an empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<TopicEntry> CloneSubscriptions(IMC2Subscriber subscriber)
        {
            if (this.subscriptionsBySubscriber.Keys.Contains<IMC2Subscriber>(subscriber))
            {
                List<TopicEntry> collection = this.subscriptionsBySubscriber[subscriber];
                List<TopicEntry> clones = new List<TopicEntry>(collection.Count);
                foreach (TopicEntry entry in collection)
                {
                    clones.Add(entry.Clone());
                }
                return clones;
            }
            return null;
        }

        /// <summary>
        /// Unsubscribe removes emptied lists, so a key that is still present normally has a count
        /// above 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasSubscribers(int key)
        {
            if (this.subscribersById.Keys.Contains<int>(key))
            {
                List<IMC2Subscriber> list = this.subscribersById[key];
                return (list.Count > 0);
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSubscribedTo(IMC2Subscriber subscriber, int key)
        {
            if (this.subscribersById.Keys.Contains<int>(key))
            {
                List<IMC2Subscriber> list = this.subscribersById[key];
                if (list.Contains(subscriber))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches by TopicName using ordinal, case-sensitive string equality, whereas
        /// IsSubscribedTo matches by the integer key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasTopic(IMC2Subscriber subscriber, string topicName)
        {
            if (this.subscriptionsBySubscriber.Keys.Contains<IMC2Subscriber>(subscriber))
            {
                List<TopicEntry> list = this.subscriptionsBySubscriber[subscriber];
                foreach (TopicEntry entry in list)
                {
                    if (entry.TopicName.Equals(topicName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Repeating the same pair adds nothing the second time. Example: subscribing A to a topic
        /// whose GetKey() is 5 gives subscribersById[5] = [A] and subscriptionsBySubscriber[A] =
        /// [topic].
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Subscribe(IMC2Subscriber subscriber, TopicEntry topic)
        {
            this.AddSubscriber(topic.GetKey(), subscriber);
            List<TopicEntry> list = null;
            if (this.subscriptionsBySubscriber.Keys.Contains<IMC2Subscriber>(subscriber))
            {
                list = this.subscriptionsBySubscriber[subscriber];
                if (!list.Contains(topic))
                {
                    list.Add(topic);
                }
            }
            else
            {
                list = new List<TopicEntry>(10);
                list.Add(topic);
                this.subscriptionsBySubscriber[subscriber] = list;
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddSubscriber(int key, IMC2Subscriber subscriber)
        {
            List<IMC2Subscriber> list = null;
            if (this.subscribersById.Keys.Contains<int>(key))
            {
                list = this.subscribersById[key];
                if (!list.Contains(subscriber))
                {
                    list.Add(subscriber);
                }
            }
            else
            {
                list = new List<IMC2Subscriber>(10);
                list.Add(subscriber);
                this.subscribersById[key] = list;
            }
        }

        /// <summary>
        /// Returns the number of subscribers left on the key, or 0 for an unknown key. From the
        /// reverse index, it removes only the first of the subscriber's entries whose GetKey()
        /// equals key. Example: if key 5 holds [A, B], removing A returns 1, and then removing B
        /// drops key 5 and returns 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Unsubscribe(int key, IMC2Subscriber subscriber)
        {
            if (this.subscribersById.Keys.Contains<int>(key))
            {
                List<IMC2Subscriber> list = this.subscribersById[key];
                if (list.Contains(subscriber))
                {
                    list.Remove(subscriber);
                }
                if (list.Count == 0)
                {
                    this.subscribersById.Remove(key);
                }
                List<TopicEntry> entries;
                if (this.subscriptionsBySubscriber.TryGetValue(subscriber, out entries))
                {
                    TopicEntry found = null;
                    foreach (TopicEntry entry in entries)
                    {
                        if (entry.GetKey() == key)
                        {
                            found = entry;
                            break;
                        }
                    }
                    if (found != null)
                    {
                        entries.Remove(found);
                    }
                    if (entries.Count == 0)
                    {
                        this.subscriptionsBySubscriber.Remove(subscriber);
                    }
                }
                // list still refers to the removed list, so once the key is dropped this reads 0.
                return list.Count;
            }
            return 0;
        }
    }
}
