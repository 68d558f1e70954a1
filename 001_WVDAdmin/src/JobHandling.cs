using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace WVDAdmin
{
    /// <summary>
    /// The background jobs that are running, listed by the main window. Jobs are added and removed
    /// from worker threads, so the list is changed on the window's dispatcher, in call order.
    /// </summary>
    public class JobHandling
    {
        public class Job
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public DateTime Started { get; set; }
        }

        public ObservableCollection<Job> Items { get; } = new ObservableCollection<Job>();

        public Guid Add(string name, string description)
        {
            var job = new Job { Id = Guid.NewGuid(), Name = name, Description = description, Started = DateTime.Now };
            MainWindow.MainDispatcher.BeginInvoke(new Action(() => Items.Add(job)));
            return job.Id;
        }

        public void Sub(Guid id)
        {
            MainWindow.MainDispatcher.BeginInvoke(new Action(() => Items.Remove(Items.FirstOrDefault(n => n.Id == id))));
        }
    }
}
