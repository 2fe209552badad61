/*
 * Pairs a topic's child node key with its topic number and name; the key lives in a private field
 * that is reached only through GetKey and SetKey.
 */
using System;




namespace TopicModel

{
    internal class TopicEntry

    {

        /// <summary>

        ///主题子节点标识

        /// </summary>

        private int childId;



        /// <summary>

        ///主题号

        /// </summary>

        public int TopicNo { get; set; }



        /// <summary>

        ///主题名

        /// </summary>

        public string TopicName { get; set; }



        public TopicEntry()

        {



        }

        /// <summary>
        /// Sets the key through SetKey; TopicNo stays at its default of 0.
        /// </summary>
        public TopicEntry(int childId, String topicName)

        {

            this.SetKey(childId);

            this.TopicName = topicName;

        }

        public TopicEntry(int childId, int topicNo, String topicName)

        {

            this.SetKey(childId);

            this.TopicNo = topicNo;

            this.TopicName = topicName;

        }

        /// <summary>
        /// Copies only the key and the name, so the clone's TopicNo is 0 even when the source's
        /// TopicNo is not.
        /// </summary>
        public TopicEntry Clone()

        {

            return new TopicEntry(GetKey(), TopicName);

        }

        public int GetKey()

        {

            return childId;

        }

        public void SetKey(int value)

        {

            childId = value;

        }

    }

}
