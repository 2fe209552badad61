// Stand-in server, in-process: the login session service, for the library's SessionManager. Login,
// heartbeat and logout (the function numbers SessionManager sends by default) are answered with the
// request's fields and a new user_token. A heartbeat or logout must carry a token this connection was
// given since its last login; otherwise it is answered with return code -6 (session no longer valid).
using System;
using System.Collections.Generic;
using hundsun.t2sdk;

namespace StandInServer
{
    public sealed partial class T2Server
    {
        public const int LoginFunction = 100001;
        public const int HeartbeatFunction = 100007;
        public const int LogoutFunction = 100010;
        private const string TokenField = "user_token";
        private const string TokensItem = "session.tokens";

        [RequestHandler]
        private bool AnswerSession(T2Request r)
        {
            int f = r.FunctionID;
            if (f != LoginFunction && f != HeartbeatFunction && f != LogoutFunction) return false;
            CT2UnPacker request = new CT2UnPacker(r.Body ?? new byte[0]);
            HashSet<string> tokens;
            lock (r.Session.Items)
            {
                object o;
                tokens = r.Session.Items.TryGetValue(TokensItem, out o) ? (HashSet<string>)o : null;
                if (f == LoginFunction) r.Session.Items[TokensItem] = tokens = new HashSet<string>();
                else if (tokens == null || request.FindColIndex(TokenField) < 0 || !tokens.Contains(request.GetStr(TokenField)))
                {
                    r.Answer(null, -6, 0, "session not valid");
                    return true;
                }
                if (f == LogoutFunction) r.Session.Items.Remove(TokensItem);
            }
            string token = Guid.NewGuid().ToString("N");
            lock (r.Session.Items) tokens.Add(token);
            CT2Packer answer = new CT2Packer(2);
            answer.BeginPack();
            int n = request.GetColCount();
            for (int i = 0; i < n; i++)
                if (request.GetColName(i) != TokenField)
                    answer.AddField(request.GetColName(i), request.GetColType(i), request.GetColWidth(i), request.GetColScale(i));
            answer.AddField(TokenField, (sbyte)'S', 255, 0);
            for (int i = 0; i < n; i++)
                if (request.GetColName(i) != TokenField) answer.AddRawEx(request.GetRawByIndexEx(i));
            answer.AddStr(token);
            answer.EndPack();
            r.Answer(answer.GetPackBufEx());
            return true;
        }
    }
}
