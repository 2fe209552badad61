namespace TORREBEX.Log { public interface IHsLogger{} public class HsLogger{} public enum HSLogType{} public enum HSLogLevel{} }
