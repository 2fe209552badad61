/*
 * Describes one subscribed topic: the subscribe id it is registered under, its number and its
 * name.
 */
namespace TORREBEX.Communication
{
    internal class TopicSummary
    {
        public TopicSummary()
        {
            
        }

        public TopicSummary(int subscribeID, string topicName)
        {
            SubcribeID = subscribeID;
            TopicName = topicName;
        }

        public TopicSummary(int subscribeID, int topicNo, string topicName)
        {
            SubcribeID = subscribeID;
            TopicNo = topicNo;
            TopicName = topicName;
        }

        /// <summary>
        /// The copy carries only the subscribe id and the name, so its TopicNo is left at 0.
        /// </summary>
        public TopicSummary Clone()
        {
            return new TopicSummary(SubcribeID, TopicName);
        }

        /// <summary>
        /// 订阅ID
        /// </summary>
        public int SubcribeID { get; set; }
        /// <summary>
        /// 主题编号
        /// </summary>
        public int TopicNo { get; set; }
        /// <summary>
        /// 主题名称
        /// </summary>
        public string TopicName { get; set; }
    }
}
