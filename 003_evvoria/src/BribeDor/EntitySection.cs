using System.Collections.Generic;

namespace BribeDorDemoCSharp.LiteDB
{
    /// <summary>
    /// 一段待同步的离线点区间 [startoffset, endoffset), 对应 sections 表的一行
    /// </summary>
    class EntitySection
    {
        public long dbID;
        public int startoffset;
        public int endoffset;
        /// <summary>
        /// 0 未同步, 1 同步中, 2 同步完成
        /// </summary>
        public int state;

        public EntitySection(int startoffset, int endoffset)
        {
            this.startoffset = startoffset;
            this.endoffset = endoffset;
        }
    }

    class EntitySectionCollection : List<EntitySection>
    {
    }
}
