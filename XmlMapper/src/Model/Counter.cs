/*
 * Hands out sequential ids for the whole process, starting at 0.
 */
namespace XmlMapper.Model {
    internal static class Counter {
        
        private static int Id = 0;

        public static int NextId() {
            return Id++;
        }

    }
}
