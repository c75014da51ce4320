/*
 * Checks that a BCF object holding a project, a version and two topics, one with comments, a
 * reply, a viewpoint and snapshot bytes, survives Serialize and a read back through a local zip
 * reader with the same titles, ids, dates, authors and links. The reader groups zip entries into
 * topics by their GUID folder and keeps only markup and PNG bytes of each topic. A second test
 * parses a markup that has only a topic title and pins the defaults that MarkupXMLFile gives for
 * everything left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xbim.BCF;
using Xbim.BCF.XMLNodes;
using Xunit;

namespace Lanravio.Tests
{
    public class BcfFileTests
    {
        // Reads a .bcfzip as BCF_Manager.BCFReadFile does: consecutive entries of one folder make one topic.
        private static BCF Read(Stream stream)
        {
            var bcf = new BCF();
            Topic topic = null;
            // Guid.Empty stands for no topic folder seen yet, so the first .bcf, .bcfv or .png
            // entry always starts the first topic.
            Guid folder = Guid.Empty;
            // ZipArchive is opened without leaveOpen, so disposing it here also closes the stream
            // handed in.
            using (var zip = new ZipArchive(stream))
                foreach (var entry in zip.Entries)
                {
                    var ext = Path.GetExtension(entry.FullName).ToLowerInvariant();
                    if (ext == ".bcfp") bcf.Project = new ProjectXMLFile(XDocument.Load(entry.Open()));
                    else if (ext == ".version") bcf.Version = new VersionXMLFile(XDocument.Load(entry.Open()));
                    else if (ext == ".bcf" || ext == ".bcfv" || ext == ".png")
                    {
                        // A change of folder closes the current topic. A folder that comes back
                        // after another one is read as a fresh topic, so the grouping relies on
                        // the zip listing each folder's entries together.
                        if (entry.ExtractGuidFolderName() != folder)
                        {
                            if (topic != null) bcf.Topics.Add(topic);
                            folder = entry.ExtractGuidFolderName();
                            topic = new Topic();
                        }
                        // A .bcfv entry can open a topic, but its content is not loaded; only
                        // markup and snapshots reach the Topic.
                        if (ext == ".bcf") topic.Markup = new MarkupXMLFile(XDocument.Load(entry.Open()));
                        if (ext == ".png")
                        {
                            var ms = new MemoryStream();
                            entry.Open().CopyTo(ms);
                            // The key is the entry's full name, folder included, so it can differ
                            // from the name the snapshot was stored under; the test compares only
                            // the bytes.
                            topic.Snapshots.Add(new KeyValuePair<string, byte[]>(entry.FullName, ms.ToArray()));
                        }
                    }
                }
            // The last topic has no later folder change to close it, so without this add it would
            // be lost; an archive with no topic entries gives an empty Topics list.
            if (topic != null) bcf.Topics.Add(topic);
            return bcf;
        }

        /// <summary>
        /// Gives each topic one header file, author, status, type, priority and one external
        /// document reference, but no comments or viewpoints, which the last check on the second
        /// topic relies on.
        /// </summary>
        private static Topic NewTopic(string title, DateTime created)
        {
            var topic = new Topic
            {
                Markup = new MarkupXMLFile
                {
                    Header = new BCFHeader { Files = new List<BCFFile> { new BCFFile { Date = created, Filename = "model.ifc" } } },
                    Topic = new BCFTopic(Guid.NewGuid(), title)
                }
            };
            var t = topic.Markup.Topic;
            t.CreationAuthor = "ana"; t.CreationDate = created; t.TopicStatus = "Open"; t.TopicType = "Issue"; t.Priority = "High";
            t.DocumentReferences.Add(new BCFDocumentReference { ID = Guid.NewGuid().ToString(), IsExternal = true, ReferencedDocument = "http://example.org/spec", Description = "Spec" });
            return topic;
        }

        [Fact]
        public void SerializedFileReadsBackWithTheSameTopicsCommentsAndViewpoint()
        {
            // DateTime equality compares ticks and ignores Kind, so the date checks pass whenever
            // the read value has the same clock time.
            var created = new DateTime(2024, 3, 5, 10, 30, 15, DateTimeKind.Local);
            var first = NewTopic("Wall clash", created);
            var topicGuid = first.Markup.Topic.Guid;
            var comment = new BCFComment(Guid.NewGuid(), topicGuid, "Open", created, "ana", "Move the wall") { VerbalStatus = "No Status" };
            // The reply has an empty status and points at the first comment's Guid; the read-back
            // checks expect the first comment to have no ReplyToComment and the reply to keep this
            // ID.
            var reply = new BCFComment(Guid.NewGuid(), topicGuid, "", created.AddHours(2), "luis", "Moved") { ReplyToComment = new AttrIDNode(comment.Guid) };
            first.Markup.Comments.AddRange(new[] { comment, reply });
            // The viewpoint names the same snap.png as the snapshot bytes added on the next line.
            first.Markup.Viewpoints.Add(new BCFViewpoint(Guid.NewGuid()) { Snapshot = "snap.png", Viewpoint = "snap.png" });
            first.Snapshots.Add(new KeyValuePair<string, byte[]>("snap.png", new byte[] { 1, 2, 3 }));
            var bcf = new BCF
            {
                Project = new ProjectXMLFile { Project = new BCFProject { Name = "Tower", ProjectId = "P1" } },
                Version = new VersionXMLFile("2.0"),
                Topics = { first, NewTopic("Missing door", created.AddDays(1)) }
            };

            var read = Read(bcf.Serialize());

            Assert.Equal("2.0", read.Version.VersionId);
            Assert.Equal("Tower", read.Project.Project.Name);
            // Titles must come back in the order the topics were added, which also checks that the
            // reader did not merge or split folders.
            Assert.Equal(new[] { "Wall clash", "Missing door" }, read.Topics.Select(t => t.Markup.Topic.Title));
            var topic = read.Topics[0];
            Assert.Equal(topicGuid, topic.Markup.Topic.Guid);
            Assert.Equal(created, topic.Markup.Topic.CreationDate);
            Assert.Equal("model.ifc", topic.Markup.Header.Files.Single().Filename);
            Assert.Equal("http://example.org/spec", topic.Markup.Topic.DocumentReferences.Single().ReferencedDocument);
            Assert.Equal(new[] { comment.Guid, reply.Guid }, topic.Markup.Comments.Select(c => c.Guid));
            Assert.Equal(new[] { "ana", "luis" }, topic.Markup.Comments.Select(c => c.Author));
            Assert.Equal(new[] { created, created.AddHours(2) }, topic.Markup.Comments.Select(c => c.Date));
            Assert.Null(topic.Markup.Comments[0].ReplyToComment);
            Assert.Equal(comment.Guid, topic.Markup.Comments[1].ReplyToComment.ID);
            Assert.Equal(topicGuid, topic.Markup.Comments[1].Topic.ID);
            Assert.Equal(first.Markup.Viewpoints[0].Guid, topic.Markup.Viewpoints.Single().Guid);
            Assert.Equal("snap.png", topic.Markup.Viewpoints[0].Snapshot);
            Assert.Equal(new byte[] { 1, 2, 3 }, topic.Snapshots.Single().Value);
            Assert.Empty(read.Topics[1].Markup.Comments);
        }

        [Fact]
        public void MarkupWithoutHeaderOrCommentsReadsAsTheConstructorsSay()
        {
            // The markup holds only a topic Guid and Title, with no Header, Comment or Viewpoints
            // elements.
            var markup = new MarkupXMLFile(XDocument.Parse(
                "<Markup><Topic Guid='" + Guid.NewGuid() + "'><Title>Only a title</Title></Topic></Markup>"));

            // A missing element gives null for Header and CreationDate, an empty list for the
            // collections, and an empty string for TopicStatus.
            Assert.Null(markup.Header);
            Assert.Empty(markup.Comments);
            Assert.Empty(markup.Viewpoints);
            Assert.Equal("", markup.Topic.TopicStatus);
            Assert.Null(markup.Topic.CreationDate);
            Assert.Empty(markup.Topic.DocumentReferences);
        }
    }
}
