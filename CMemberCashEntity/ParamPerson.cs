/*
 * Holds one person's card record as plain strings: card number, name, validity start and end as
 * yyyymmdd, image location, and a 1/0 delete flag.
 */
using System;

namespace CMemberCash.Entity
{
    [Serializable]
    public class ParamPerson
    {
        //卡号
        public string cardId { get; set; }

        //姓名
        public string name { get; set; }

        //生效时间(yyyymmdd)
        public string timeStart { get; set; }

        //失效时间(yyyymmdd)
        public string timeEnd { get; set; }

        //用户头像
        public string imgUrl { get; set; }

        //是否删除(1:删除;0:不删除)
        public string isDel { get; set; }
    }
}
