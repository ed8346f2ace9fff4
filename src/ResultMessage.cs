/*
 * Public fields carry one job result, which the example host prints tab-separated.
 */
using System;

namespace JallaVo
{
    public class ResultMessage
    {
        public String ficheNo;
        public int resType;
        public String resDescription;
        public String message;
    }
}
