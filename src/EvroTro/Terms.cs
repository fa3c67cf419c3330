/*
 * Holds the full text of an end user licence agreement as one compile-time string constant inside
 * a static holder class that has no other members or logic. The string is written as adjacent
 * literals joined with +, which the compiler folds into a single constant, so nothing is
 * concatenated at run time and there is no initialisation order to depend on. All layout lives
 * inside the literals themselves: headings, paragraphs and bullet lines are separated only by line
 * feeds, with no formatting code anywhere.
 */
namespace EvroTro
{
    /// <summary>
    /// With no access modifier, this top-level class is internal and visible only inside its own
    /// assembly, and being static it can never be instantiated, serving purely as a container for
    /// the constant. Because the text is a const rather than a static readonly field, each
    /// reference to it has the whole string compiled into the referencing code, so an edit here
    /// only takes effect once that code is rebuilt.
    /// </summary>
    static class Terms
    {
        public const string Text =
            "vendor.example\n\n" +
            "END USER LICENCE AGREEMENT\n\n\n" +
            "0. WHAT THIS IS\n\n" +
            "This software is FREEWARE. It exists to add, search and enjoy massive libraries -libraries so large that finding anything in them by hand stopped being realistic several thousand items ago.\n\n" +
            "That is the entire ambition. Anything else it appears to do is a bonus, and bonuses are not warranted.\n\n" +
            "Installation is acceptance. If any term below is unacceptable, cancel this installer and nothing further will be installed, which is itself a fully supported outcome.\n\n\n" +
            "1. YOU ARE PROMISED NOTHING\n\n" +
            "THE SOFTWARE IS PROVIDED \"AS IS\" AND \"AS AVAILABLE\", WITHOUT WARRANTY OR GUARANTEE OF ANY KIND, WHETHER EXPRESS, IMPLIED OR STATUTORY, INCLUDING WITHOUT LIMITATION ANY IMPLIED WARRANTY OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, TITLE, ACCURACY OR NON-INFRINGEMENT.\n\n" +
            "You are promised nothing. Not that it will run. Not that it will keep running. Not\n" +
            "that it will run tomorrow the way it ran today. Not that it will suit your hardware, your workflow, your standards, your schedule, your way of life, your political beliefs, your race, your religion, your star sign, your taste, or the opinion of anyone standing near you at the time.\n\n" +
            "No promise is made that any defect will ever be identified, acknowledged, prioritised, reproduced, or corrected. No promise is made that your data will be read correctly, written correctly, retained, ordered, interpreted, or  returned in recognisable condition.\n\n" +
            "No statement made anywhere - in documentation, in a description, on a website, in a video, in a forum post, in a changelog, or by any enthusiastic person whatsoever - creates a warranty. If it is not in this document, it is not a term.\n\n\n" +
            "2. SYSTEM REQUIREMENTS\n\n" +
            "The software is intended for Microsoft Windows 11, 64-bit.\n\n" +
            "  * A fast processor.\n" +
            "  * A fast graphics card.\n" +
            "  * A great deal of memory.\n" +
            "  * Solid-state storage. Mechanical drives are permitted in the way that walking to another city is permitted.\n\n" +
            "More power produces better performance. Less power produces less performance. This\n" +
            "relationship is not a defect, is not negotiable, and has been observed by others.\n\n" +
            "Ideally: a new and powerful computer. The word \"ideally\" is doing a considerable amount of work in that sentence and should be read carefully.\n\n" +
            "These figures are guidance, not a specification, and no configuration of hardware - however expensive, however recent, however well reviewed - constitutes a promise that anything will work on it.\n\n\n" +
            "3. YOUR RISK. ENTIRELY.\n\n" +
            "You are solely responsible for how the software is used, including during any paid engagement, live performance, broadcast, recording, deadline, demonstration, or any other situation in which failure would cost money, time, reputation or opportunity.\n\n" +
            "Keep your own backups of anything you cannot afford to lose. Test thoroughly before depending on it. Have a fallback. Then have a fallback for the fallback.\n\n" +
            "Choosing to rely on this software is a life decision, and life decisions belong to the person making them.\n\n\n" +
            "4. NO LIABILITY IS ACCEPTED BY ANYONE\n\n" +
            "TO THE MAXIMUM EXTENT PERMITTED BY LAW, NO PARTY CONNECTED WITH THIS SOFTWARE - INCLUDING ITS AUTHORS, CONTRIBUTORS, DISTRIBUTORS, LICENSORS AND SUPPLIERS - SHALL BE LIABLE FOR ANY CLAIM, DAMAGE, LOSS, COST OR OTHER LIABILITY OF ANY KIND ARISING FROM OR CONNECTED TO THE SOFTWARE OR ITS USE.\n\n" +
            "That exclusion covers direct, indirect, incidental, special, consequential, exemplary and punitive damages; lost profits, lost income, lost engagements,  lost opportunities and lost goodwill; loss, corruption, deletion or  misinterpretation of data of any kind; damage to hardware; wasted time; and business interruption - even where the possibility of such loss was known, foreseeable, or pointed out in advance and in writing.\n\n" +
            "Where liability cannot lawfully be excluded, total liability for all claims combined is limited to the amount actually paid for the software, which for freeware is nothing, and nothing is a number.\n\n" +
            "You agree not to bring any claim in respect of the software. Nothing in this agreement excludes liability for fraud, or for death or personal injury caused by negligence, where the law does not permit that exclusion.\n\n\n" +
            "5. NO REFUNDS. EVER.\n\n" +
            "ALL SALES ARE FINAL. There are no refunds, no returns, no exchanges, no trial refunds, no partial or pro-rata credits, and no compensation of any kind.\n\n" +
            "Cancelling a subscription stops the next payment. Everything already paid for remains available until the end of the period it was paid for, after which the software returns to the free feature set. Time already used is not refunded, and neither is time not used.\n\n" +
            "A one-time purchase is one payment, no renewal, and no refund.\n\n" +
            "The free version exists precisely so that a purchase can be an informed decision. Making that decision is optional. Reversing it is not. Chargebacks and payment disputes are not accepted and will end the licence.\n\n\n" +
            "6. THE LICENCE GRANTED\n\n" +
            "Subject to these terms, a personal, non-exclusive, non-transferable, revocable licence to install and use the software is granted. Paid licences are tied to one computer unless stated otherwise at the time of purchase.\n\n" +
            "The software may not be resold, rented, sublicensed, redistributed or published. It may not be reverse engineered, decompiled or disassembled, its licensing may not be defeated or worked around, and it may not be used unlawfully. Any of these ends the licence immediately, without notice and without refund.\n\n\n" +
            "7. IT UPDATES ITSELF\n\n" +
            "The software checks for updates and can download and install them. Optional components are downloaded only when requested, and their sizes are shown first. Updates may add, change or remove functionality at any time, for any reason, or for no stated reason at all.\n\n" +
            "Continuing to use the software after an update is acceptance of that update.\n\n\n" +
            "8. YOUR DATA\n\n" +
            "The software reads, analyses and can modify your data and the files it is pointed at, and stores data of its own on your computer. That is what it is for. Nothing is gained by being surprised about it later.\n\n" +
            "Back up anything you cannot afford to lose before pointing it at a collection.\n\n" +
            "Some optional functionality sends limited information to third-party services in order to work. Those services operate under their own terms.\n\n\n" +
            "9. THIRD-PARTY COMPONENTS\n\n" +
            "The software includes components owned by others, each under its own licence. Those licences continue to apply to those components and nothing in this document overrides them.\n\n\n" +
            "10. GENERAL\n\n" +
            "These terms may change for future versions. If any part of this agreement is found unenforceable, the remainder stays in force. Failure to enforce a term is not a waiver of it. This is the entire agreement regarding the software and replaces anything said or written previously, however confidently it was said.\n\n" +
            "Some jurisdictions do not allow the exclusion of certain warranties or the limitation of certain damages, so parts of sections 1, 4 and 5 may not apply. In that case those exclusions apply to the fullest extent the law allows, and every other term remains in force.\n\n\n" +
            "Copyright © 2026 vendor.example. All rights reserved.\n";
    }
}
