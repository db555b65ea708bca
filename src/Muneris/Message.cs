using System.Collections.Generic;

namespace Muneris {
    public class Message {
        public string id;
        public string text;
    }

    public class GetMessageOptions {
        //Ignored
        public string campaign;
    }

    //Collects the messages of every message plugin and hands them all to the delegate once
    public class MessageRequestImpl {
        private MessageDelegate del;
        private List<Message> messages = new List<Message>();
        private int pending = 0;
        private bool dispatched = false;

        public MessageRequestImpl(MessageDelegate del, GetMessageOptions options) {
            this.del = del;
        }

        //A plugin calls this when it takes the request, and AddMessages when it has the answer
        public void Wait() {
            pending++;
        }
        public void AddMessages(Message[] received) {
            messages.AddRange(received);
            pending--;
            //Answers that come while Manager is still handing out the request leave the call to it
            if(dispatched && pending == 0) {
                CallDelegate();
            }
        }

        //Manager asks this once every plugin has the request
        public bool IsCompleted() {
            dispatched = true;
            return pending == 0;
        }
        public void CallDelegate() {
            del.ReceivedMessages(messages.ToArray());
        }
    }
}
