/*
 * Tracks which subscribers hold which subscriptions through two maps kept in step: subscribers per
 * integer id, and subscriptions per subscriber. Subscribe writes both maps, and Unsubscribe
 * removes from both and drops any key whose list becomes empty. The query methods read the maps
 * without changing them. Dispose clears and nulls both maps, so no other method may be called
 * after it, since each one dereferences them.
 */
using System;
using System.Collections.Generic;
using TORREBEX.Communication;
using k9GdO8XChBQqF0ofZ7;

namespace Subscriptions
{
    internal class SubscriptionRegistry : IDisposable
    {
        /// <summary>
        /// The key is the int that N0ksCLqgVe returns for a subscription, and each list holds
        /// distinct subscribers.
        /// </summary>
        internal IDictionary<int, List<IMC2Subscriber>> SubscribersById;
        internal IDictionary<IMC2Subscriber, List<Subscription>> SubscriptionsByClient;

        public SubscriptionRegistry()
        {
            // 10 is only a starting capacity; both maps grow as needed.
            SubscribersById = new Dictionary<int, List<IMC2Subscriber>>(10);
            SubscriptionsByClient = new Dictionary<IMC2Subscriber, List<Subscription>>(10);
        }

        public void Dispose()
        {
            if (SubscribersById != null)
            {
                SubscribersById.Clear();
                SubscribersById = null;
            }
            if (SubscriptionsByClient != null)
            {
                SubscriptionsByClient.Clear();
                SubscriptionsByClient = null;
            }
        }

        /// <summary>
        /// Returns null, not an empty list, for an unknown subscriber; otherwise it returns a new
        /// list of each stored entry's bjWsyhwaW1 result, so changing the returned list leaves the
        /// stored one untouched.
        /// </summary>
        public List<Subscription> GetSubscriptions(IMC2Subscriber subscriber)
        {
            if (SubscriptionsByClient.ContainsKey(subscriber))
            {
                List<Subscription> source = SubscriptionsByClient[subscriber];
                List<Subscription> copies = new List<Subscription>(source.Count);
                foreach (Subscription subscription in source)
                {
                    copies.Add(subscription.bjWsyhwaW1());
                }
                return copies;
            }
            return null;
        }

        /// <summary>
        /// A key whose list is empty counts as having no subscribers.
        /// </summary>
        public bool HasSubscribers(int id)
        {
            return SubscribersById.ContainsKey(id) && SubscribersById[id].Count > 0;
        }

        public bool IsSubscribed(IMC2Subscriber subscriber, int id)
        {
            return SubscribersById.ContainsKey(id) && SubscribersById[id].Contains(subscriber);
        }

        /// <summary>
        /// Scans the subscriber's list in order and stops at the first TopicName equal to
        /// topicName; an unknown subscriber gives false.
        /// </summary>
        public bool HasTopic(IMC2Subscriber subscriber, string topicName)
        {
            if (SubscriptionsByClient.ContainsKey(subscriber))
            {
                foreach (Subscription subscription in SubscriptionsByClient[subscriber])
                {
                    if (subscription.TopicName.Equals(topicName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Repeated calls with the same pair add nothing, because each list skips an entry it
        /// already contains, judged by that type's equality.
        /// </summary>
        public void Subscribe(IMC2Subscriber subscriber, Subscription subscription)
        {
            AddSubscriber(subscription.N0ksCLqgVe(), subscriber);
            List<Subscription> list;
            if (SubscriptionsByClient.ContainsKey(subscriber))
            {
                list = SubscriptionsByClient[subscriber];
                if (!list.Contains(subscription))
                {
                    list.Add(subscription);
                }
                return;
            }
            list = new List<Subscription>(10);
            list.Add(subscription);
            SubscriptionsByClient[subscriber] = list;
        }

        private void AddSubscriber(int id, IMC2Subscriber subscriber)
        {
            List<IMC2Subscriber> list;
            if (SubscribersById.ContainsKey(id))
            {
                list = SubscribersById[id];
                if (!list.Contains(subscriber))
                {
                    list.Add(subscriber);
                }
                return;
            }
            list = new List<IMC2Subscriber>(10);
            list.Add(subscriber);
            SubscribersById[id] = list;
        }

        /// <summary>
        /// Returns how many subscribers remain for id, or 0 when id is unknown, in which case the
        /// subscriber's subscription list is left as is. For example, with A and B on id 7,
        /// Unsubscribe(7, A) returns 1, and removing B next returns 0 and deletes key 7.
        /// </summary>
        public int Unsubscribe(int id, IMC2Subscriber subscriber)
        {
            if (SubscribersById.ContainsKey(id))
            {
                List<IMC2Subscriber> subscribers = SubscribersById[id];
                if (subscribers.Contains(subscriber))
                {
                    subscribers.Remove(subscriber);
                }
                if (subscribers.Count == 0)
                {
                    SubscribersById.Remove(id);
                }
                List<Subscription> subscriptions;
                if (SubscriptionsByClient.TryGetValue(subscriber, out subscriptions))
                {
                    // Only the first subscription with a matching id is removed, even if the list
                    // holds more than one.
                    Subscription found = null;
                    foreach (Subscription subscription in subscriptions)
                    {
                        if (subscription.N0ksCLqgVe() == id)
                        {
                            found = subscription;
                            break;
                        }
                    }
                    if (found != null)
                    {
                        subscriptions.Remove(found);
                    }
                    if (subscriptions.Count == 0)
                    {
                        SubscriptionsByClient.Remove(subscriber);
                    }
                }
                return subscribers.Count;
            }
            return 0;
        }
    }
}
