/*
 * Describes something to share on screen for binding: a Name, a ShareObjectType and a Monitor,
 * each set through ReactiveUI's RaiseAndSetIfChanged so change notifications fire only on real
 * changes.
 */
using ReactiveUI;
using SIPSorceryMedia.FFmpeg;
using System;

namespace Comm.Net.Models
{
    public class ScreenShareInfo : ReactiveObject
    {
        private string _name;
        private ShareObjectType _type;
        private Monitor _screen;

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public ShareObjectType Type
        {
            get => _type;
            set => this.RaiseAndSetIfChanged(ref _type, value);
        }

        public Monitor Screen
        {
            get => _screen;
            set => this.RaiseAndSetIfChanged(ref _screen, value);
        }
    }
}
