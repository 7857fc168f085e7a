namespace TalviMex.Control
{
    /// <summary>
    /// Класс таймера. 
    /// </summary>
    public class Timer : System.Timers.Timer
    {
        /// <summary>
        /// Создает экземпляр класса.
        /// </summary>
        public Timer()
        {
            // Elapsed is forwarded to Raise, so subscribers get the timer as sender.
            Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
        }
        /// <summary>
        /// Тег для таймера.
        /// </summary>
        public object Tag { get; set; }

        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Nothing is raised when there are no subscribers. Elapsed may fire on a thread-pool
            // thread, so the handler is read once.
            TickEventHandler raise = Raise;
            if (raise != null)
                raise(sender, e);
        }

        /// <summary>
        /// Событие класса.
        /// </summary>
        public event TickEventHandler Raise;
    }
}
