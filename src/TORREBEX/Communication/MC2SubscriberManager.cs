/*
 * Tracks subscriptions in two tables kept in step: subscribe id to subscribers, and subscriber to
 * the topics it holds. AddSubscriber writes both and skips duplicates. RemoveSubscriber removes
 * the pair from both and drops a key once its list is empty. The HasSubscribed overloads and
 * GetSubscribedTopics only read. No locking is done here, and after Dispose both tables are null,
 * so the instance must not be used again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORREBEX.Communication
{
    internal class MC2SubscriberManager : IDisposable
    {
        /// <summary>
        /// Maps a subscribe id to the subscribers registered under it; RemoveSubscriber drops the
        /// id's entry once its list becomes empty.
        /// </summary>
        internal IDictionary<int, List<IMC2Subscriber>> subIDSuberTable;
        // 订阅者和主题表 <Key = 订阅者, Value = 订阅的主题列表>
        internal IDictionary<IMC2Subscriber, List<TopicSummary>> subscriberTable;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MC2SubscriberManager()
        {
            subIDSuberTable = new Dictionary<int, List<IMC2Subscriber>>(10);
            subscriberTable = new Dictionary<IMC2Subscriber, List<TopicSummary>>(10);
        }

        public void Dispose()
        {
            if (subIDSuberTable != null)
            {
                subIDSuberTable.Clear();
                subIDSuberTable = null;
            }

            if (subscriberTable != null)
            {
                subscriberTable.Clear();
                subscriberTable = null;
            }
        }

        /// <summary>
        /// Returns copies made by TopicSummary.Clone, so callers changing them leave the stored
        /// entries alone. An unknown subscriber gives null, not an empty list.
        /// </summary>
        public List<TopicSummary> GetSubscribedTopics(IMC2Subscriber subscriber)
        {
            if (subscriberTable.Keys.Contains(subscriber))
            {
                List<TopicSummary> topicList = subscriberTable[subscriber];
                List<TopicSummary> subedList = new List<TopicSummary>(topicList.Count);
                foreach (TopicSummary topic in topicList)
                {
                    subedList.Add(topic.Clone());
                }

                return subedList;
            }

            return null;
        }

        /// <summary>
        /// True only when the id has at least one subscriber.
        /// </summary>
        public bool HasSubscribed(int subscribeID)
        {
            return subIDSuberTable.Keys.Contains(subscribeID) && subIDSuberTable[subscribeID].Count > 0;
        }

        public bool HasSubscribed(IMC2Subscriber subscriber, int subscribeID)
        {
            if (subIDSuberTable.Keys.Contains(subscribeID) && subIDSuberTable[subscribeID].Contains(subscriber))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches TopicName by exact, case-sensitive string Equals; a null topicName never
        /// matches.
        /// </summary>
        public bool HasSubscribed(IMC2Subscriber subscriber, string topicName)
        {
            if (subscriberTable.Keys.Contains(subscriber))
            {
                foreach (TopicSummary topicSumary in subscriberTable[subscriber])
                {
                    if (topicSumary.TopicName.Equals(topicName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 添加订阅
        /// </summary>
        public void AddSubscriber(IMC2Subscriber subscriber, TopicSummary topicSummary)
        {
            // The id table is updated first, so the subscriber is listed under
            // topicSummary.SubcribeID even when the same topic is already recorded.
            AddSubscriber(topicSummary.SubcribeID, subscriber);

            List<TopicSummary> lstTopicSummary = null;
            // 查找是否已经记录
            if (subscriberTable.Keys.Contains(subscriber))
            {
                lstTopicSummary = subscriberTable[subscriber];
                // TopicSummary overrides no Equals, so Contains compares references and a second
                // instance with the same id and name is added again.
                if (!lstTopicSummary.Contains(topicSummary))
                {
                    lstTopicSummary.Add(topicSummary);
                }
                return;
            }

            // 默认容量10个，也自动扩容
            lstTopicSummary = new List<TopicSummary>(10);
            lstTopicSummary.Add(topicSummary);
            subscriberTable[subscriber] = lstTopicSummary;
        }

        private void AddSubscriber(int subscribeID, IMC2Subscriber subscriber)
        {
            List<IMC2Subscriber> lstSubscriber = null;

            // 查找是否已经记录
            if (subIDSuberTable.Keys.Contains(subscribeID))
            {
                lstSubscriber = subIDSuberTable[subscribeID];
                if (!lstSubscriber.Contains(subscriber))
                {
                    lstSubscriber.Add(subscriber);
                }

                return;
            }

            // 默认容量10个，也自动扩容
            lstSubscriber = new List<IMC2Subscriber>(10);
            lstSubscriber.Add(subscriber);
            subIDSuberTable[subscribeID] = lstSubscriber;
        }

        /// <summary>
        /// Returns how many subscribers remain under the id. With two subscribers under id 5,
        /// removing one returns 1; removing the last returns 0 and drops the id. An unknown id
        /// returns 0 without touching the topic table.
        /// </summary>
        public int RemoveSubscriber(int subscribeID, IMC2Subscriber subscriber)
        {
            if (subIDSuberTable.Keys.Contains(subscribeID))
            {
                List<IMC2Subscriber> lstSubscriber = subIDSuberTable[subscribeID];
                if (lstSubscriber.Contains(subscriber))
                {
                    lstSubscriber.Remove(subscriber);
                }

                if (lstSubscriber.Count == 0)
                {
                    subIDSuberTable.Remove(subscribeID);
                }

                // A subscriber with no entry left in the topic table has no topic to remove.
                List<TopicSummary> lstTopic = subscriberTable.Keys.Contains(subscriber) ? subscriberTable[subscriber] : new List<TopicSummary>();
                TopicSummary tempTopic = null;

                // Every topic with this id is removed, so none is left behind under the id.
                foreach (TopicSummary topicSummary in lstTopic)
                {
                    if (topicSummary.SubcribeID == subscribeID)
                    {
                        tempTopic = topicSummary;
                        break;
                    }
                }
                if (tempTopic != null)
                {
                    lstTopic.RemoveAll(topic => topic.SubcribeID == subscribeID);
                }

                // When the subscriber had no topic entry, lstTopic is the fresh empty list and
                // this Remove finds no key to drop.
                if (lstTopic.Count == 0)
                {
                    subscriberTable.Remove(subscriber);
                }

                return lstSubscriber.Count;
            }

            return 0;
        }
    }
}
