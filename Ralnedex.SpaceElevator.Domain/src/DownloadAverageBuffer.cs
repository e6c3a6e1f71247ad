/*
 * Keeps a fixed-size sliding window of the most recent samples and returns their mean. Every
 * access locks the queue, so producer and reader threads can share one instance. Once the window
 * is full, each new value evicts the oldest.
 */
namespace Ralnedex.SpaceElevator.Domain
{
    using System.Collections.Generic;
    using System.Linq;

    public class DownloadAverageBuffer
    {
        private const int DefaultBufferSize = 200;

        private Queue<double> _queue;

        private int _bufferSize;

        public DownloadAverageBuffer(int size)
        {
            _queue = new Queue<double>(size);
            _bufferSize = size;
        }

        public DownloadAverageBuffer()
        {
            _queue = new Queue<double>(DefaultBufferSize);
            _bufferSize = DefaultBufferSize;
        }

        public void Add(double val)
        {
            lock (_queue)
            {
                // With size 3 holding 1, 2, 3, adding 4 drops 1 and the average becomes 3.
                if (_queue.Count == _bufferSize)
                {
                    _queue.Dequeue();
                    _queue.Enqueue(val);
                    return;
                }
                _queue.Enqueue(val);
            }
        }

        public double Average()
        {
            double avg = 0;
            lock (_queue)
            {
                // An empty window reports 0, because Enumerable.Average would throw on an empty
                // sequence.
                if (_queue.Count > 0)
                {
                    avg = _queue.Average();
                }
            }

            return avg;
        }

        public void Clear()
        {
            lock (_queue)
            {
                _queue.Clear();
            }
        }
    }


}
